/*
 * Solution item for the product. It supplies its tree icon, base page and licensing XML, plus a
 * static accessor that loads the item by the product guid. GetLicensingXml builds a policy
 * document of style CustomInventoryBasedForServerInvSol from a fixed template. It appends one
 * reclaim-on-status entry for each status returned by the custom-status procedure.
 * ConstructLicensingPolicyFromDetails turns that style into LicensingPolicyServerInventorySolution
 * and passes any other style to the base. The inventoryClassGuid in the template is the value that
 * the policy's constructor reads.
 */
namespace Brareza.ServerInventory
{
    using System;
    using System.Collections;
    using Brareza.NS.ContextManagement;
    using Brareza.NS.StandardItems.Product;
    using System.Reflection;
    using Brareza.ServerInventory;
    using System.Data;
    using Brareza.ServerInventory.DAL;
    using Brareza.NS.Licensing;
    using Brareza.NS.Logging;
    using Brareza.ServerInventory.Constants;
    using System.Xml;
    using Brareza.ServerInventory.Licensing;
    using System.Xml.XPath;
    
    [Serializable]
    [System.Runtime.InteropServices.GuidAttribute("c1271c72-3b31-47af-b457-907b9db18c5f")]
    public class ServerInventorySolution : Solution
    {
        public ServerInventorySolution()
        {
        }


        protected override string OnGetTreeNodeImage(NS.ItemManagement.TreeNodeImage treeNodeImage)
        {
            return "/Brareza/images/icn20Tasks.gif";
        }

        protected override string OnGetBaseUrl(Hashtable args)
        {
            return "/Brareza/ServerInventory/Default.aspx";
        }

        public static ServerInventorySolution Solution
        {
            get
            {
                // If the item exists but is not this type, the cast throws. A null result is
                // returned as null.
                return (ServerInventorySolution)Brareza.NS.ItemManagement.Item.GetItem(Guids.Product);
            }
        }

        protected override string GetLicensingXml()
        {
            string stategy = @"<xmlData style=""CustomInventoryBasedForServerInvSol""><licenseGuid>{599E1CB1-4EE1-11d3-AE5B-006094EB1BAB}</licenseGuid><allowedTrialDays>7</allowedTrialDays><allowedTrialLicenses>10</allowedTrialLicenses><inventoryClassGuid>{BBFB84E5-3117-4022-8F6C-550D62AC1331}</inventoryClassGuid><reclaimOnAssetStatus status=""Disposed"">true</reclaimOnAssetStatus><reclaimOnAssetStatus status=""Retired"">true</reclaimOnAssetStatus><reclaimOnUnmanaged>true</reclaimOnUnmanaged><reclaimOnDeleted>true</reclaimOnDeleted><reclaimOnAssetStatus status=""Missing"">true</reclaimOnAssetStatus><reclaimOnAssetStatus status=""In Stock"">true</reclaimOnAssetStatus><reclaimOnAssetStatus status=""On Order"">true</reclaimOnAssetStatus><reclaimOnAssetStatus status=""Returned to Lessor"">true</reclaimOnAssetStatus><reclaimOnAssetStatus status=""RMA"">true</reclaimOnAssetStatus></xmlData>";
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(stategy);
            XmlNode xmlData = doc.SelectSingleNode("xmlData");
            DataTable dt = new DataTable();
            // The table's first column supplies the status name. A null or empty table leaves the
            // template unchanged. For example, a row "Stolen" appends a reclaimOnAssetStatus
            // element with status "Stolen" and text "true".
            dt = InventoryDataAccessImp.GetCustomStatusForLicensing();
           	if(dt!=null && dt.Rows.Count>0)
			{
				foreach(DataRow dr in dt.Rows)
				{
					XmlElement reclaimOnAssetStatus = doc.CreateElement("reclaimOnAssetStatus");									        
					XmlAttribute attribute = doc.CreateAttribute("status"); 
					attribute.Value = dr[0].ToString(); 														
					reclaimOnAssetStatus.Attributes.Append(attribute);						
					reclaimOnAssetStatus.InnerText = "true";									  
					xmlData.AppendChild(reclaimOnAssetStatus);	
				}
			}
			// The returned XML includes any appended status elements.
			stategy = doc.OuterXml ;
			EventLog.ReportVerbose("In GetLicensingXml():"+stategy);
			return stategy;
        }

		protected override ILicensingPolicy ConstructLicensingPolicyFromDetails(Guid licensingPolicyId, string styleName, XPathNavigator licensingPolicyLoc)
		{
			// This string must equal the style attribute in GetLicensingXml exactly, or the base
			// class builds the policy instead.
			if (styleName == "CustomInventoryBasedForServerInvSol")
			{
				return new LicensingPolicyServerInventorySolution(licensingPolicyId, licensingPolicyLoc);
			}
			else
			{
				return base.ConstructLicensingPolicyFromDetails(licensingPolicyId, styleName, licensingPolicyLoc);
			}
		}
    }
}
