/*
 * Maps an abstract method to the stored procedure named in its attribute. A static wrapper calls
 * it through the base class's Instance, and the returned table feeds the licensing XML.
 */
using System.Data;
using Brareza.Database.DataAccessLayer.Attributes;

namespace Brareza.ServerInventory.DAL
{
	public abstract class InvDataAccess : Brareza.NS.DataAccessLayer.DataAccessLayer<InvDataAccess>
	{
		protected InvDataAccess()
		{
		}

		[ProcedureName("sp_Inv_GetCustomStatusForLicensing")]
		public abstract DataTable GetCustomStatusForLicensing();
	}

	public static class InventoryDataAccessImp
	{
		public static DataTable GetCustomStatusForLicensing()
		{
			return InvDataAccess.Instance.GetCustomStatusForLicensing();
		}
	}
}
