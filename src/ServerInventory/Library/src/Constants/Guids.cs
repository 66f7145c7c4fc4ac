/*
 * Fixed identifiers: the product, whose guid also selects its licensing policy, the install hook
 * matching the installation class attribute, the MSI product code, and the asset state that
 * ChangeResourceStatus assigns.
 */
using System;
using Brareza.NS.Logging;
using Brareza.NS.ItemManagement;
using Brareza.NS.Licensing;

namespace Brareza.ServerInventory.Constants
{
	public class Guids
	{
		public Guids() {}

		public static readonly Guid Product = new Guid("6772A2A4-DD9D-4497-89CD-15FBF7DE3F7D");
		public static readonly Guid ProductInstall = new Guid("54cc0991-4123-42cb-910b-21a13a7ca617");
		public static readonly Guid MsiProductCode = new Guid("ffd124a2-74bb-4369-a4df-aee8a6096cf8");
        public static readonly Guid ActiveStatusGuid = new Guid("0A0203A5-D2B6-49F1-A53B-5EC31A89437C");
			
	}
}
