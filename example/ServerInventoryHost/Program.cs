// The start: a short host that does the Notification Server's part for Server Inventory, on the stand-in in stubs/.
// Usage: dotnet run --project example/ServerInventoryHost -- <message.xml>
using System;
using System.Collections;
using System.IO;
using Brareza.NS.ItemManagement;
using Brareza.NS.Licensing;
using Brareza.NS.ResourceManagement;
using Brareza.NS.StandardItems.Messaging;
using Brareza.ServerInventory;
using Brareza.ServerInventory.Constants;

namespace Brareza.ServerInventory.Host
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			// The solution, capture item and inventory data class go into the static item store
			// first, because LicensingPolicy.GetInstance looks the product Guid up there and casts
			// the result to Solution; without this save the lookup gives null and the policy call
			// fails.
			new ServerInventorySolution { Guid = Guids.Product, ProductGuid = Guids.Product }.Save();
			InvServerBasicCaptureItem captureItem = new InvServerBasicCaptureItem { Guid = new Guid("2c209b89-f700-498f-937f-4b50ed6688d1"), ProductGuid = Guids.Product };
			captureItem.Save();
			new DataClass { Guid = new Guid("BBFB84E5-3117-4022-8F6C-550D62AC1331"), DataTableName = "Inv_Server_Inventory" }.Save();

			new ServerInventoryInstallation().InstallProduct();
			Console.WriteLine("InstallationPath: " + ServerInventoryInstallation.InstallationPath);
			Console.WriteLine("Tree node image: " + ServerInventorySolution.Solution.GetTreeNodeImage(TreeNodeImage.Normal));
			Console.WriteLine("Base URL: " + ServerInventorySolution.Solution.GetBaseUrl(new Hashtable()));

			// The product Guid serves twice, once to find the solution item and once as the
			// policy's own Guid.
			ILicensingPolicy policy = LicensingPolicy.GetInstance(Guids.Product, Guids.Product);
			Console.WriteLine("Licensing policy: " + policy.GetType().Name + ", status " + policy.Status + ", licences in use " + policy.ProductInUseCount);
			policy.Synchronize();

			if (args.Length > 0)
			{
				// The one argument is both the message text read from the file and the path handed
				// to the file-handle route, which runs only when the item's FHEnabled is true.
				captureItem.OnMessage(File.ReadAllText(args[0]));
				IItemMessagingFileHandle fileHandle = captureItem;
				if (fileHandle.FHEnabled)
					fileHandle.OnFHMessage(args[0]);
			}
		}
	}
}
