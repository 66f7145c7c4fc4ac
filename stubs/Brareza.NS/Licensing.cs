// Stand-in for the Notification Server host's licence server, which always refuses: no licence is installed
// and none can be, no trial is granted. Licences in use and their reclaims are read from the NS database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.XPath;
using Brareza.Common;
using Brareza.NS.ContextManagement;
using Brareza.NS.ItemManagement;
using Brareza.NS.Logging;
using Brareza.NS.StandardItems.Product;

namespace Brareza.NS.Licensing
{
	public enum LicensePolicyStatus
	{
		LicenseGranted,
		LicenseIsTrial,
		NoLicense
	}

	public class License
	{
		public int Count
		{
			get { return 0; }
		}
	}

	public interface ILicensingPolicy
	{
		License License { get; }

		LicensePolicyStatus Status { get; }

		bool Expired { get; }

		int ProductInUseCount { get; }

		bool IsInUseLicense(Guid resourceGuid);

		void RequestLicense(Guid resourceGuid);

		void Synchronize();
	}

	public class LicenseExpiredException : Exception
	{
		public LicenseExpiredException(Guid productGuid)
			: base("The licence has expired (Product: " + productGuid + ")")
		{
		}
	}

	public class LicenseExceededException : Exception
	{
		public LicenseExceededException(Guid productGuid)
			: base("No licence is left (Product: " + productGuid + ")")
		{
		}
	}

	public class LicenseNotFoundException : Exception
	{
	}

	public class LicenseInvalidException : Exception
	{
	}

	public class LicensingPolicy : ILicensingPolicy
	{
		public LicensingPolicy(Guid licensingPolicyGuid, XPathNavigator policyDoc)
		{
			LicensingPolicyGuid = licensingPolicyGuid;
			ReclaimUnmanaged = policyDoc.SelectSingleNode("reclaimOnUnmanaged[. = 'true']") != null;
			List<string> statuses = new List<string>();
			foreach (XPathNavigator status in policyDoc.Select("reclaimOnAssetStatus[. = 'true']/@status"))
				statuses.Add(status.Value);
			ReclaimAssetStatus = statuses.ToArray();
			using (DatabaseContext dc = DatabaseContext.GetContext())
			{
				ReclaimAssetStatusGuidStrings = ReadFirstColumn(dc.CreateCommand("select Guid from AssetStatus where Name in (" + Escaping.EscapeListForSql(ReclaimAssetStatus) + ")"));
			}
		}

		public static ILicensingPolicy GetInstance(Guid productGuid, Guid licensingPolicyGuid)
		{
			return ((Solution)Item.GetItem(productGuid)).GetLicensingPolicy(licensingPolicyGuid);
		}

		public Guid LicensingPolicyGuid { get; private set; }

		public bool ReclaimUnmanaged { get; private set; }

		public string[] ReclaimAssetStatus { get; private set; }

		public string[] ReclaimAssetStatusGuidStrings { get; private set; }

		public License License
		{
			get { return new License(); }
		}

		public LicensePolicyStatus Status
		{
			get { return LicensePolicyStatus.NoLicense; }
		}

		public bool Expired
		{
			get { return true; }
		}

		public int ProductInUseCount
		{
			get { return CountLicensesInUse(string.Empty, Guid.Empty); }
		}

		public bool IsInUseLicense(Guid resourceGuid)
		{
			return CountLicensesInUse(" and ResourceGuid = @ResourceGuid", resourceGuid) > 0;
		}

		public void RequestLicense(Guid resourceGuid)
		{
			throw new LicenseExceededException(LicensingPolicyGuid);
		}

		public virtual void Synchronize()
		{
			EventLog.ReportVerbose("Synchronizing licensing policy " + LicensingPolicyGuid, "LicensingPolicy");
		}

		protected void DepositReclaimsFromDatabaseCommand(IDbCommand cmd)
		{
			using (DatabaseContext dc = DatabaseContext.GetContext())
			{
				IDbCommand delete = dc.CreateCommand("delete from LicenseInUse where ResourceGuid = @ResourceGuid and LicensingPolicyGuid = @LicensingPolicyGuid");
				IDbDataParameter resource = dc.AddParameter(delete, "ResourceGuid", DbType.String);
				dc.AddParameter(delete, "LicensingPolicyGuid", DbType.Guid).Value = LicensingPolicyGuid;
				foreach (string resourceGuid in ReadFirstColumn(cmd))
				{
					resource.Value = resourceGuid;
					delete.ExecuteNonQuery();
					EventLog.ReportVerbose("Reclaimed the licence of resource " + resourceGuid, "LicensingPolicy");
				}
			}
		}

		protected void DepositRequestsFromDatabaseCommand(IDbCommand cmd)
		{
			foreach (string resourceGuid in ReadFirstColumn(cmd))
			{
				try
				{
					RequestLicense(new Guid(resourceGuid));
				}
				catch (LicenseExceededException e)
				{
					EventLog.ReportWarning("Licence request for resource " + resourceGuid + " refused: " + e.Message, "LicensingPolicy");
				}
			}
		}

		private static string[] ReadFirstColumn(IDbCommand cmd)
		{
			List<string> values = new List<string>();
			using (IDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
					values.Add(reader.GetValue(0).ToString());
			}
			return values.ToArray();
		}

		private int CountLicensesInUse(string condition, Guid resourceGuid)
		{
			using (DatabaseContext dc = DatabaseContext.GetContext())
			{
				IDbCommand cmd = dc.CreateCommand("select count(*) from LicenseInUse where LicensingPolicyGuid = @LicensingPolicyGuid" + condition);
				dc.AddParameter(cmd, "LicensingPolicyGuid", DbType.Guid).Value = LicensingPolicyGuid;
				dc.AddParameter(cmd, "ResourceGuid", DbType.Guid).Value = resourceGuid;
				return Convert.ToInt32(cmd.ExecuteScalar());
			}
		}
	}
}
