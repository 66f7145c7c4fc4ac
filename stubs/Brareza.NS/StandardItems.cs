// Stand-in for the Notification Server host: product installation, the solution item and the inventory capture item.
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Brareza.NS.ItemManagement;
using Brareza.NS.Licensing;
using Brareza.NS.Logging;

namespace Brareza.NS.StandardItems.Product
{
	public class ProductInstallation
	{
		// Reads <installation class name>.xml from the folder of that class's assembly.
		public virtual void InstallProduct()
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), GetType().Name + ".xml"));
			OnInstallProduct(doc.DocumentElement.SelectSingleNode("installation"));
			OnInstallDefaultProductConfiguration(doc.DocumentElement.SelectSingleNode("configuration"));
		}

		protected virtual void OnInstallProduct(XmlNode installationNode)
		{
			EventLog.ReportVerbose("Installing " + GetType().Name, "ProductInstallation");
		}

		protected virtual void OnInstallDefaultProductConfiguration(XmlNode configurationNode)
		{
			EventLog.ReportVerbose("Installing the default configuration of " + GetType().Name, "ProductInstallation");
		}
	}

	public abstract class Solution : Item
	{
		public string GetTreeNodeImage(TreeNodeImage treeNodeImage)
		{
			return OnGetTreeNodeImage(treeNodeImage);
		}

		public string GetBaseUrl(Hashtable args)
		{
			return OnGetBaseUrl(args);
		}

		public ILicensingPolicy GetLicensingPolicy(Guid licensingPolicyGuid)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(GetLicensingXml());
			XPathNavigator xmlData = doc.DocumentElement.CreateNavigator();
			return ConstructLicensingPolicyFromDetails(licensingPolicyGuid, xmlData.GetAttribute("style", string.Empty), xmlData);
		}

		protected abstract string OnGetTreeNodeImage(TreeNodeImage treeNodeImage);

		protected abstract string OnGetBaseUrl(Hashtable args);

		protected abstract string GetLicensingXml();

		protected virtual ILicensingPolicy ConstructLicensingPolicyFromDetails(Guid licensingPolicyId, string styleName, XPathNavigator licensingPolicyLoc)
		{
			return new LicensingPolicy(licensingPolicyId, licensingPolicyLoc);
		}
	}
}

namespace Brareza.NS.StandardItems.Messaging
{
	public interface IItemMessagingFileHandle
	{
		bool FHEnabled { get; }

		void OnFHMessage(string path);
	}

	public class InventoryCaptureItem : Item
	{
		public virtual bool FHEnabled
		{
			get { return false; }
		}

		public virtual void OnMessage(string message)
		{
			EventLog.ReportVerbose("The Notification Server takes the inventory message", GetType().Name);
		}

		public virtual void OnFHMessage(string path)
		{
			EventLog.ReportVerbose("The Notification Server takes the inventory file " + path, GetType().Name);
		}
	}
}
