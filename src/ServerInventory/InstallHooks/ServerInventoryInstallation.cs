/*
 * Installation hook for the product. It caches the MSI installation directory on first use. During
 * install it runs the base installation, then imports the SQL objects listed under the
 * installation node.
 */
using System.Xml;
using Brareza.Common;
using Brareza.NS.ItemManagement;
using Brareza.NS.Logging;
using Brareza.NS.StandardItems.Product;
using Brareza.ServerInventory.Constants;
using Brareza.ServerInventory.DAL;
using Brareza.ServerInventory.Licensing;
using Brareza.NS.ContextManagement;
using Brareza.ServerInventory;

namespace Brareza.ServerInventory
{
	/// <summary>
	/// This GUID matches Guids.ProductInstall.
	/// </summary>
	[System.Runtime.InteropServices.GuidAttribute("54cc0991-4123-42cb-910b-21a13a7ca617")]

	public class ServerInventoryInstallation : ProductInstallation
	{
		public ServerInventoryInstallation()
		{
		}

		/// <summary>
		/// Filled on the first read of InstallationPath and reused afterwards. If the lookup
		/// returns null, it is retried on every read.
		/// </summary>
		private static	string _installPath;


		public static string InstallationPath
		{
			get
			{
				if (_installPath == null)
				{
					_installPath = MsiHelper.GetProductInstallationDirectory(Guids.MsiProductCode);
				}
				return _installPath;
			}
		}

		public override void InstallProduct()
		{
			base.InstallProduct();
		}

		protected override void OnInstallProduct(XmlNode installationNode)
		{
			base.OnInstallProduct (installationNode);
			// Only sqlObject elements under a postInstallSqlObjects child are imported. If there
			// are none, an empty node list is passed.
			XmlNodeList sqlObjects = installationNode.SelectNodes("postInstallSqlObjects/sqlObject");
			ItemHelper.ImportSqlObjectNodes(sqlObjects);
		}

		protected override void OnInstallDefaultProductConfiguration(XmlNode configurationNode)
		{
			base.OnInstallDefaultProductConfiguration (configurationNode);
		}
	}
}
