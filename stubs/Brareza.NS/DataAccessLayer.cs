// Stand-in for the Notification Server host's data-access layer: a Castle.Core class proxy whose abstract
// methods run the procedure that ProcedureName names. A procedure without parameters is a view in the SQLite database.
using System;
using System.Data;
using Brareza.Database.DataAccessLayer.Attributes;
using Brareza.NS.ContextManagement;
using Castle.DynamicProxy;

namespace Brareza.Database.DataAccessLayer.Attributes
{
	[AttributeUsage(AttributeTargets.Method)]
	public class ProcedureNameAttribute : Attribute
	{
		public ProcedureNameAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}
}

namespace Brareza.NS.DataAccessLayer
{
	public abstract class DataAccessLayer<T> where T : class
	{
		private static T instance;

		public static T Instance
		{
			get
			{
				if (instance == null)
					instance = (T)new ProxyGenerator().CreateClassProxy(typeof(T), new ProcedureInterceptor());
				return instance;
			}
		}
	}

	internal class ProcedureInterceptor : IInterceptor
	{
		public void Intercept(IInvocation invocation)
		{
			ProcedureNameAttribute procedure = (ProcedureNameAttribute)Attribute.GetCustomAttribute(invocation.Method, typeof(ProcedureNameAttribute));
			using (DatabaseContext dc = DatabaseContext.GetContext())
			{
				DataSet result = new DataSet();
				dc.CreateDataAdapter("select * from [" + procedure.Name + "]").Fill(result);
				invocation.ReturnValue = result.Tables[0];
			}
		}
	}
}
