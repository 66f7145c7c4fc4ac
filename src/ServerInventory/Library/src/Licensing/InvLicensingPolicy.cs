/*
 * Licensing policy that reconciles licenses with the rows of an inventory data class named in the
 * policy XML. Synchronize runs the base synchronization and then, inside one database context,
 * deposits two sets of work. Reclaims cover licensed resources that have no row in that table.
 * Requests cover unlicensed rows reported by server inventory agents and owned by this server. The
 * requests can be further limited to computer resources and to asset statuses not listed for
 * reclaim.
 */
using System;
using Brareza.ServerInventory;
using Brareza.NS.ItemManagement;
using Brareza.NS.Licensing;
using System.Xml.XPath;
using Brareza.NS.ContextManagement;
using Brareza.Common;
using System.Data;
using Brareza.Profiling.CodeProfiling;
using Brareza.NS.ResourceManagement;
using Brareza.NS.Logging;


namespace Brareza.ServerInventory.Licensing
{
	public class LicensingPolicyServerInventorySolution : LicensingPolicy
	{
		// Data Members
		private Guid inventoryClassGuid;
		
		/// <summary>
		/// The {0} placeholder takes the escaped inventory table name. A LicenseInUse row for this
		/// policy with no matching inventory row becomes a reclaim.
		/// </summary>
		private const string reclaimResourcesSql = @"select distinct ResourceGuid
                            from LicenseInUse l  
                            left join {0} inv on _ResourceGuid = ResourceGuid
                            where _ResourceGuid is null and LicensingPolicyGuid = @LicensingPolicyGuid";
		
		// Constructor
		public LicensingPolicyServerInventorySolution(Guid licensingPolicyGuid, XPathNavigator policyDoc)
			: base(licensingPolicyGuid, policyDoc)
		{
			// If the node is absent, inventoryClassGuid stays Guid.Empty. Synchronize then finds
			// no data class, logs an error and returns after the base synchronization.
			if ( policyDoc.SelectSingleNode("inventoryClassGuid") != null )
				this.inventoryClassGuid = new Guid( policyDoc.SelectSingleNode("inventoryClassGuid").Value );
		}

		// Methods
		public override void Synchronize()
		{
			using ( CodeProfiler p = CodeProfiler.StartProfiling("LicensingPolicyInventoryBased", "Synchronize") )
			{
				// add this to the call stack for just this method...
				if ( p != null )
					CodeProfiler.AttachFunctionParameter(p, "LicensingPolicyGuid", this.LicensingPolicyGuid);
				
				using (DatabaseContext dc = DatabaseContext.GetContext())
				{
					base.Synchronize();
					
					// The result is null both when no item exists and when the item is not a
					// DataClass.
					DataClass inventoryClass = Item.GetItem(this.inventoryClassGuid) as Brareza.NS.ResourceManagement.DataClass;
					
					if (inventoryClass == null)
					{
						EventLog.ReportError("Licensing policy with invalid inventory class guid.");
						return;
					}
					
					string invTableName = inventoryClass.DataTableNameEscaped;

                    string query = string.Format(reclaimResourcesSql, invTableName);

                    using (IDbCommand cmd = dc.CreateCommand(query))
					{
						dc.AddParameter(cmd, "LicensingPolicyGuid", DbType.Guid).Value = 
							this.LicensingPolicyGuid;
						
						this.DepositReclaimsFromDatabaseCommand(cmd);
					}
					
                    // The optional joins are spliced in as text. With ReclaimUnmanaged true, only
                    // rows that also appear in vComputerResource qualify. With a non-empty
                    // ReclaimAssetStatus, rows whose status is in that list are excluded. The
                    // Agent column is compared in lower case against both agent names.
                    query = @"select distinct _ResourceGuid from " + invTableName + @" inv 
                            JOIN vRM_Resource_Item ri on ri.Guid=inv._ResourceGuid
                                " + (ReclaimUnmanaged? @"join vComputerResource as cr on cr.Guid = inv._ResourceGuid
                            " : "") + ((ReclaimAssetStatus.Length > 0) ? @"join vFixedAssetResourceStatus as s on s.Guid = inv._ResourceGuid and s.StatusGuid not in (" + Escaping.EscapeListForSql(ReclaimAssetStatusGuidStrings) + @")
                            " : "") + @"
                            left join LicenseInUse liu on inv._ResourceGuid = liu.ResourceGuid and liu.LicensingPolicyGuid = @LicensingPolicyGuid 
                            where liu.ResourceGuid is null
                            and ri.[OwnerNSGuid] = (select ssg.Value from ServerSettingGuids ssg where ssg.[Name] = 'OwnerNSGuid')
                            and lower(inv.Agent) in ( 'server inventory', 'server inventory agent')";
                    using (IDbCommand cmd = dc.CreateCommand(query))
					{
						dc.AddParameter(cmd, "@LicensingPolicyGuid", DbType.Guid).Value = 
							this.LicensingPolicyGuid;
						
						base.DepositRequestsFromDatabaseCommand(cmd);
					}
				}
			}
		}
	}
}
