using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Brareza.NS.ContextManagement;
using Brareza.NS.ItemManagement;
using Brareza.NS.Licensing;
using Brareza.NS.ResourceManagement;
using Brareza.ServerInventory.Constants;
using Brareza.ServerInventory.DAL;
using Brareza.ServerInventory.Licensing;
using Xunit;

namespace Brareza.ServerInventory.Tests
{
	// One class, so that the tests, which share the console, the item store and BRAREZA_NS_DB, run one at a time.
	public class ServerInventoryTests
	{
		/// <summary>
		/// Guid of the seeded Active status; the other two seeded statuses use plain names in place
		/// of Guids.
		/// </summary>
		private const string Active = "0A0203A5-D2B6-49F1-A53B-5EC31A89437C";
		/// <summary>
		/// Policy Guid written into LicenseInUse rows; the reclaim and count assertions need it to
		/// match the policy built from Guids.Product.
		/// </summary>
		private const string Policy = "6772A2A4-DD9D-4497-89CD-15FBF7DE3F7D";

		private readonly InvServerBasicCaptureItem captureItem = new InvServerBasicCaptureItem { Guid = Guid.NewGuid(), ProductGuid = Guids.Product };

		public ServerInventoryTests()
		{
			// DatabaseContext reads this variable each time it opens, so every later context in
			// this test uses the new temp file.
			Environment.SetEnvironmentVariable("BRAREZA_NS_DB", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
			new ServerInventorySolution { Guid = Guids.Product, ProductGuid = Guids.Product }.Save();
			captureItem.Save();
			new DataClass { Guid = new Guid("BBFB84E5-3117-4022-8F6C-550D62AC1331"), DataTableName = "Inv_Server_Inventory" }.Save();
			Sql("insert into AssetStatus values ('" + Active + "', 'Active'), ('S-RETIRED', 'Retired'), ('S-LEASED', 'Leased')");
		}

		[Fact]
		public void InstallProductImportsTheViewOfCustomStatuses()
		{
			Assert.Contains("Imported SQL object sp_Inv_GetCustomStatusForLicensing", Log(() => new ServerInventoryInstallation().InstallProduct()));
			DataTable statuses = InventoryDataAccessImp.GetCustomStatusForLicensing();
			// Of the three seeded statuses, only Leased should come back from the view.
			Assert.Equal(new[] { "Leased" }, statuses.Rows.Cast<DataRow>().Select(row => row[0].ToString()));
		}

		[Fact]
		public void SolutionGivesItsTreeNodeImageAndBaseUrl()
		{
			Assert.Equal("/Brareza/images/icn20Tasks.gif", ServerInventorySolution.Solution.GetTreeNodeImage(TreeNodeImage.Normal));
			Assert.Equal("/Brareza/ServerInventory/Default.aspx", ServerInventorySolution.Solution.GetBaseUrl(new Hashtable()));
		}

		[Fact]
		public void LicensingPolicyReclaimsCustomStatusesAndIsRefused()
		{
			new ServerInventoryInstallation().InstallProduct();
			ILicensingPolicy policy = LicensingPolicy.GetInstance(Guids.Product, Guids.Product);
			// IsType gives the concrete policy, because ReclaimAssetStatus is not on
			// ILicensingPolicy.
			Assert.Contains("Leased", Assert.IsType<LicensingPolicyServerInventorySolution>(policy).ReclaimAssetStatus);
			Assert.Equal(LicensePolicyStatus.NoLicense, policy.Status);
		}

		[Fact]
		public void SynchronizeRequestsOnlyEligibleServersAndReclaimsDepartedOnes()
		{
			new ServerInventoryInstallation().InstallProduct();
			Sql("insert into ServerSettingGuids values ('OwnerNSGuid', 'NS-HERE')");
			// Only server 1 should be requested: 2 has another agent, 3 belongs to NS-ELSE, 4 has
			// no vComputerResource row, 5 has another agent, 6 already holds a licence and 7 is
			// Leased.
			AddServer(1, "Server Inventory", "NS-HERE", true, Active);
			AddServer(2, "Server Inventory Agent", "NS-HERE", true, "S-RETIRED");
			AddServer(3, "Server Inventory", "NS-ELSE", true, Active);
			AddServer(4, "Server Inventory", "NS-HERE", false, Active);
			AddServer(5, "Other Agent", "NS-HERE", true, Active);
			AddServer(6, "Server Inventory", "NS-HERE", true, Active);
			AddServer(7, "Server Inventory", "NS-HERE", true, "S-LEASED");
			// Server 6 keeps its licence, while server 99 has no inventory rows and so should be
			// reclaimed.
			Sql("insert into LicenseInUse values ('" + Server(6) + "', '" + Policy + "'), ('" + Server(99) + "', '" + Policy + "')");

			string log = Log(() => LicensingPolicy.GetInstance(Guids.Product, Guids.Product).Synchronize());

			Assert.Equal(new[] { Server(1) }, Regex.Matches(log, "Licence request for resource (\\S+) refused").Select(m => m.Groups[1].Value));
			Assert.Contains("Reclaimed the licence of resource " + Server(99), log);
			// After the sync, server 6 should be the only row left.
			Assert.Equal(Server(6), Scalar("select group_concat(ResourceGuid) from LicenseInUse"));
		}

		[Fact]
		public void SynchronizeWithAnUnknownInventoryClassLogsTheErrorAndDepositsNothing()
		{
			Sql("insert into LicenseInUse values ('" + Server(99) + "', '" + Policy + "')");
			XPathNavigator xmlData = new XPathDocument(new StringReader("<xmlData><inventoryClassGuid>{00000000-0000-0000-0000-0000000000CC}</inventoryClassGuid></xmlData>")).CreateNavigator().SelectSingleNode("xmlData");

			string log = Log(() => new LicensingPolicyServerInventorySolution(Guids.Product, xmlData).Synchronize());

			Assert.Contains("Error: Licensing policy with invalid inventory class guid.", log);
			// The row for server 99 must survive, which shows nothing was reclaimed.
			Assert.Equal("1", Scalar("select count(*) from LicenseInUse"));
		}

		[Fact]
		public void CaptureUnderTheRefusingLicenceLogsTheWarningAndTakesNothing()
		{
			new ServerInventoryInstallation().InstallProduct();
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "<message><from><resource guid=\"" + Server(1) + "\" /></from></message>");

			string log = Log(() => { captureItem.OnMessage(File.ReadAllText(path)); captureItem.OnFHMessage(path); });

			// One warning per route, from OnMessage and from OnFHMessage, so the count is two.
			Assert.Equal(2, Regex.Matches(log, "Warning: LicenseManager::RequestLicense: The specified resource failed to obtain a license as license expired").Count);
			Assert.DoesNotContain("takes the inventory", log);
		}

		private static string Server(int number)
		{
			// For example, Server(1) gives 00000000-0000-0000-0000-000000000001.
			return "00000000-0000-0000-0000-" + number.ToString("D12");
		}

		private static void AddServer(int number, string agent, string ownerNS, bool managed, string status)
		{
			string guid = "'" + Server(number) + "'";
			// The managed flag decides whether the server gets a vComputerResource row.
			Sql("insert into Inv_Server_Inventory values (" + guid + ", '" + agent + "'); insert into vRM_Resource_Item values (" + guid + ", '" + ownerNS + "');"
				+ "insert into vFixedAssetResourceStatus values (" + guid + ", '" + status + "');" + (managed ? "insert into vComputerResource values (" + guid + ");" : ""));
		}

		private static void Sql(string sql)
		{
			Scalar(sql);
		}

		private static string Scalar(string sql)
		{
			using (DatabaseContext dc = DatabaseContext.GetContext())
			{
				// Convert.ToString turns a null or DBNull result into an empty string, so an empty
				// table compares as "".
				return Convert.ToString(dc.CreateCommand(sql).ExecuteScalar());
			}
		}

		private static string Log(Action action)
		{
			TextWriter console = Console.Out;
			StringWriter log = new StringWriter();
			Console.SetOut(log);
			try
			{
				action();
			}
			finally
			{
				// Restoring the console in finally keeps later tests from writing into this
				// StringWriter when the action throws.
				Console.SetOut(console);
			}
			return log.ToString();
		}
	}
}
