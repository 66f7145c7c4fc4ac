// Stand-in for the Notification Server host: its item store, the SQL object import, data classes and resources.
using System;
using System.Collections.Generic;
using System.Xml;
using Brareza.NS.ContextManagement;
using Brareza.NS.Logging;

namespace Brareza.NS.ItemManagement
{
	public enum ItemLoadFlags
	{
		Writeable
	}

	public enum TreeNodeImage
	{
		Normal
	}

	public class Item
	{
		private static readonly Dictionary<Guid, Item> items = new Dictionary<Guid, Item>();

		public Guid Guid { get; set; }

		public Guid ProductGuid { get; set; }

		public void Save()
		{
			items[Guid] = this;
		}

		public static Item GetItem(Guid guid)
		{
			Item item;
			items.TryGetValue(guid, out item);
			return item;
		}

		public static Item GetItem(Guid guid, ItemLoadFlags flags)
		{
			return GetItem(guid);
		}
	}

	public static class ItemHelper
	{
		public static void ImportSqlObjectNodes(XmlNodeList sqlObjects)
		{
			using (DatabaseContext dc = DatabaseContext.GetContext(true))
			{
				foreach (XmlNode sqlObject in sqlObjects)
				{
					dc.CreateCommand(sqlObject.InnerText).ExecuteNonQuery();
					EventLog.ReportVerbose("Imported SQL object " + sqlObject.Attributes["name"].Value, "ItemHelper");
				}
				dc.Commit();
			}
		}
	}
}

namespace Brareza.NS.ResourceManagement
{
	public class DataClass : Brareza.NS.ItemManagement.Item
	{
		public string DataTableName { get; set; }

		public string DataTableNameEscaped
		{
			get { return "[" + DataTableName + "]"; }
		}
	}
}

namespace Brareza.Resource.StandardResources
{
	public class ComputerResource : Brareza.NS.ItemManagement.Item
	{
		public Guid AssetState { get; set; }
	}
}
