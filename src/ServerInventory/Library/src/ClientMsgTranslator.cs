/*
 * Checks product licensing before an agent's inventory data reaches the base capture item.
 * OnMessage receives the XML as text and OnFHMessage receives a file path; both follow the same
 * steps. They take a snapshot of the policy's in-use count, total count and expiry. They read the
 * key name, key value and resource guid from the XML through GetResourceGuidEx. If the message
 * carries no guid, they look it up in ResourceKey through GetResource. The data is forwarded only
 * when the resource already holds a license or a free one remains. A new license is then requested
 * and ChangeResourceStatus marks the resource active. License exceptions raised here are caught
 * and logged as warnings, so neither handler reports a licensing failure to its caller.
 */
namespace Brareza.ServerInventory {
	using System;
	using System.Collections;
	using Brareza.NS.StandardItems.Messaging;
	using System.Data;
	using Brareza.NS.ContextManagement;
	using Brareza.Resource.StandardResources;
	using Brareza.NS.ItemManagement;
	using Brareza.NS.Licensing;
	using Brareza.NS.Logging;
	using System.Xml;
	using System.Data.SqlClient;
	using Brareza.ServerInventory;


	[System.Runtime.InteropServices.GuidAttribute ("2c209b89-f700-498f-937f-4b50ed6688d1")]
	public class InvServerBasicCaptureItem : InventoryCaptureItem, IItemMessagingFileHandle
	{
		/// <summary>
		/// Always true. Messages delivered as files are handled by OnFHMessage below.
		/// </summary>
		public override bool FHEnabled {
			get {
				return true;
			}
		}

		/// <summary>
		/// Overridden OnMessage to license the sending resource before processing its inventory
		/// </summary>
		/// <param name="message">Inventory message sent by the agent</param>
		public override void OnMessage(string message)
		{
			// These values are read once, so every later check uses the same snapshot. A license
			// requested during this call does not change inUse for the rest of the call.
			int inUse = 0;
			int totalLicenses=0;
			bool expired = true;
			ILicensingPolicy licensingPolicy = LicensingPolicy.GetInstance(Constants.Guids.Product, Constants.Guids.Product);
			inUse = licensingPolicy.ProductInUseCount;
			totalLicenses = licensingPolicy.License.Count;
			expired = licensingPolicy.Expired;
			EventLog.ReportVerbose(inUse.ToString(), "License in use");
			ArrayList resourceGuid=null;
			string strKeyname=string.Empty;
			string strKeyValue=string.Empty;
			string strResGuid=string.Empty;
			// Any other status skips straight to the final else, which logs the expired warning
			// and forwards nothing.
			if(licensingPolicy.Status == LicensePolicyStatus.LicenseGranted || licensingPolicy.Status == LicensePolicyStatus.LicenseIsTrial)
			{
				//Extracting Information about ResouceGuid and KeyName,KeyValue,strResGuid means agent send guid already
				resourceGuid=GetResourceGuidEx(message,"OnMessage");
				
				// GetResourceGuidEx returns three entries in the order key name, key value,
				// resource guid, and these indexes follow that order.
				if(resourceGuid.Count >2)
				{
					strKeyname=resourceGuid[0].ToString();
					strKeyValue=resourceGuid[1].ToString();
					strResGuid=resourceGuid[2].ToString();
					EventLog.ReportVerbose(" Key name="+strKeyname+" , KeyValue = "+strKeyValue+", Resource= "+strResGuid);

				}
				// The message carried no resource guid, so the resource is resolved from its key
				// by a database lookup.
				if(strResGuid.Equals(string.Empty))
				{
					try 
					{
						strResGuid=GetResource(strKeyname,strKeyValue);
						// A known resource that already holds a license is always forwarded.
						// Without a license it is forwarded and licensed only while inUse is below
						// the total and the license has not expired; otherwise nothing is
						// forwarded or logged.
						if(strResGuid != string.Empty)
						{
							if(licensingPolicy.IsInUseLicense(new Guid(strResGuid)))
							{
								base.OnMessage (message);
							}
							else
							{
								if (inUse < totalLicenses && !expired)
								{
									base.OnMessage (message);
									licensingPolicy.RequestLicense(new Guid(strResGuid));
									ChangeResourceStatus(strResGuid,strKeyname,strKeyValue);
								}
							}
										
						}
						else
						{
							// The resource is not in ResourceKey. The message is forwarded first
							// and the lookup is repeated afterwards, so the second GetResource
							// call sees whatever the forwarded data stored, and that guid is
							// licensed.
							if (inUse < totalLicenses && !expired)
							{
								base.OnMessage (message);
								strResGuid=GetResource(strKeyname,strKeyValue);
								licensingPolicy.RequestLicense(new Guid(strResGuid));
								ChangeResourceStatus(strResGuid,strKeyname,strKeyValue);
							}
							else
							{
								// Expiry is checked before count. For example, inUse 10 of 10 with
								// expired false throws LicenseExceededException, which the catch
								// below turns into a warning.
								if(expired)
								{
									throw new LicenseExpiredException(new Guid(ProductGuid.ToString()));
								}
								else
								{
									throw new LicenseExceededException(new Guid(ProductGuid.ToString()));
								}
							}							
						}
					} 
					catch (LicenseExceededException) 
					{
						string strMessage = string.Format("The specified resource failed to obtain a license as license exceeded(Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
					catch(LicenseExpiredException)
					{
						string strMessage = string.Format("The specified resource failed to obtain a license as license expired(Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
					catch(LicenseNotFoundException)
					{
						string strMessage = string.Format("The specified resource failed to obtain a license (Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
					catch(LicenseInvalidException)
					{
						string strMessage = string.Format("The specified resource failed to obtain a license (Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
				}
				else
				{
					// The guid came in the message itself, so no database lookup is needed before
					// the license check.
					try 
					{
															
						if(licensingPolicy.IsInUseLicense(new Guid(strResGuid)))
						{
							base.OnMessage (message);
						}
						else
						{
							if (inUse < totalLicenses && !expired)
							{
								base.OnMessage (message);
								// The in-use state is checked again after forwarding, so a license
								// is requested only if the resource still holds none at that
								// point.
								if(resourceGuid.Count >1 && !licensingPolicy.IsInUseLicense(new Guid(strResGuid)))
								{
									licensingPolicy.RequestLicense(new Guid(strResGuid));
									ChangeResourceStatus(strResGuid,strKeyname,strKeyValue);
								}
							}
							else
							{
								if(expired)
								{
									throw new LicenseExpiredException(new Guid(ProductGuid.ToString()));
								}
								else
								{
									throw new LicenseExceededException(new Guid(ProductGuid.ToString()));
								}
							}
						} 
					} 
					catch (LicenseExceededException) 
					{
						string strMessage = string.Format("The specified resource failed to obtain a license as license exceeded(Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
					catch(LicenseExpiredException)
					{
						string strMessage = string.Format("The specified resource failed to obtain a license as license expired(Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
					catch(LicenseNotFoundException)
					{
						string strMessage = string.Format("The specified resource failed to obtain a license (Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
					catch(LicenseInvalidException)
					{
						string strMessage = string.Format("The specified resource failed to obtain a license (Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
						
				}
								
			}
			else
			{				
				// Reached for any status other than granted or trial, not only for expiry.
				string strMessage = string.Format("The specified resource failed to obtain a license as license expired(Product: {0})", ProductGuid.ToString());
				EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");				
			}
		}
		/// <summary>
		/// A non-empty caller means messageOrPath is XML text, loaded with LoadXml. An empty caller
		/// means it is a file path, loaded with Load. The result always has three entries, with
		/// empty strings for anything not found.
		/// </summary>
		private ArrayList GetResourceGuidEx(string messageOrPath,string caller)
		{
			
			string strKeyValue=string.Empty;
			string strKeyName=string.Empty;
			string strResGuid=string.Empty;
			EventLog.ReportVerbose(messageOrPath,"XML ");
			ArrayList arrResource=new ArrayList();
			XmlDocument doc = new XmlDocument();
			if(caller!=string.Empty)
			{
				doc.LoadXml(messageOrPath);//vale in case of message from the agent
			}
			else
			{
				doc.Load(messageOrPath);//vale in case of filehandle
			}

			// This sets the first guid candidate, from the guid attribute of the resource under
			// from.
			if(doc.SelectSingleNode("//from/resource") != null)
			{
				XmlNode mainNode = doc.SelectSingleNode("//from/resource");
				if(mainNode.Attributes["guid"] != null)
				{
					strResGuid = mainNode.Attributes["guid"].Value;
				}				
			}
			// If a key named name.domain exists, its value is taken and its parent's guid
			// overrides the one found above. If there is no such key, attrNode is null and the
			// dereference throws into the catch. strKeyName is already set by then, so the result
			// is name.domain with an empty value.
			if(doc.SelectSingleNode("//resource/key") != null)
			{
				XmlNode attrNode;
				try
				{
					attrNode=doc.SelectSingleNode("//resource/key[@name ='name.domain']");
					strKeyName="name.domain";
					if(attrNode.Attributes["value"] != null)
					{
						strKeyValue = attrNode.Attributes["value"].Value;
					}	
					if(attrNode.ParentNode.Attributes["guid"] !=null)
					{
						strResGuid=attrNode.ParentNode.Attributes["guid"].Value;
					}	
				
				}
				catch(Exception)
				{
					EventLog.ReportError("Not enough information to generate the computer resource.", "LicenseManager::GetResourceGuidEx");
				}
				
			}
			arrResource.Add(strKeyName);
			arrResource.Add(strKeyValue);
			arrResource.Add(strResGuid);
			return arrResource;
		}

		/// <summary>
		/// Returns the resource guid stored for a key, or an empty string if no row matches or the
		/// query fails.
		/// </summary>
		private string GetResource(string strKeyName,string strKeyValue)
		{
			string strResGuid=string.Empty;

			using (DatabaseContext ctx = DatabaseContext.GetContext(true))
			{
				try
				{
					// The key value is upper-cased on both sides, so "Srv01.corp" and "SRV01.CORP"
					// match.
					string query = "select ResourceGuid from ResourceKey where KeyName = @KeyName and  UPPER(KeyValue) = @KeyValue";
					EventLog.ReportVerbose(query);
					IDbDataAdapter da = ctx.CreateDataAdapter(query);
					ctx.AddParameter(da.SelectCommand, "@KeyName", DbType.String).Value = strKeyName;
					ctx.AddParameter(da.SelectCommand, "@KeyValue", DbType.String).Value = strKeyValue.ToUpper();
					DataSet ds = new DataSet();
					da.Fill(ds);
					if((ds.Tables.Count >=0))
					{
						// Only the first column of the first row is used. With no ORDER BY, the
						// row chosen among several matches is not fixed.
						if(ds.Tables[0].Rows.Count >0)
						{
							strResGuid=ds.Tables[0].Rows[0][0].ToString();
						}
						else
						{
							EventLog.ReportVerbose("No Resource is available for "+strKeyName+"and "+ strKeyValue);
						}
					}

					
				}
				catch
				{
					string strMessage = string.Format("No Resource is available (Product: {0})", ProductGuid.ToString());
					EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					if(ctx.CanCommit)
					{ 
						ctx.Rollback();
					}
				}
				finally
				{
					if (ctx.CanCommit)
					{
						ctx.Commit();
					}
				}
			}
			return strResGuid;
		}
		/// <summary>
		/// Same steps as OnMessage, but GetResourceGuidEx loads the XML from the file at path and
		/// forwarding goes to base.OnFHMessage.
		/// </summary>
		public override void OnFHMessage(string path)
		{
			int inUse = 0;
			int totalLicenses=0;
			bool expired = true;
			ILicensingPolicy licensingPolicy = LicensingPolicy.GetInstance(Constants.Guids.Product, Constants.Guids.Product);
			inUse = licensingPolicy.ProductInUseCount;
			totalLicenses = licensingPolicy.License.Count;
			expired = licensingPolicy.Expired;
			EventLog.ReportVerbose(inUse.ToString(), "License in use");
			ArrayList resourceGuid=null;
			string strKeyname=string.Empty;
			string strKeyValue=string.Empty;
			string strResGuid=string.Empty;
			if(licensingPolicy.Status == LicensePolicyStatus.LicenseGranted || licensingPolicy.Status == LicensePolicyStatus.LicenseIsTrial)
			{
				//Extracting Information about ResouceGuid and KeyName,KeyValue,strResGuid means agent send guid already
				resourceGuid=GetResourceGuidEx(path,string.Empty);
				
				if(resourceGuid.Count >2)
				{
					strKeyname=resourceGuid[0].ToString();
					strKeyValue=resourceGuid[1].ToString();
					strResGuid=resourceGuid[2].ToString();
					EventLog.ReportVerbose(" Key name="+strKeyname+" , KeyValue = "+strKeyValue+", Resource= "+strResGuid);

				}
				if(strResGuid.Equals(string.Empty))
				{
					try 
					{
						strResGuid=GetResource(strKeyname,strKeyValue);
						if(strResGuid != string.Empty)
						{
							if(licensingPolicy.IsInUseLicense(new Guid(strResGuid)))
							{
								base.OnFHMessage (path);
							}
							else
							{
								if (inUse < totalLicenses && !expired)
								{
									base.OnFHMessage (path);
									licensingPolicy.RequestLicense(new Guid(strResGuid));
									ChangeResourceStatus(strResGuid,strKeyname,strKeyValue);
								}
							}
										
						}
						else
						{
							if (inUse < totalLicenses && !expired)
							{
								base.OnFHMessage (path);
								strResGuid=GetResource(strKeyname,strKeyValue);
								licensingPolicy.RequestLicense(new Guid(strResGuid));
								ChangeResourceStatus(strResGuid,strKeyname,strKeyValue);
							}
							else
							{
								if(expired)
								{
									throw new LicenseExpiredException(new Guid(ProductGuid.ToString()));
								}
								else
								{
									throw new LicenseExceededException(new Guid(ProductGuid.ToString()));
								}
							}							
						}
					} 
					catch (LicenseExceededException) 
					{
						string strMessage = string.Format("The specified resource failed to obtain a license as license exceeded(Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
					catch(LicenseExpiredException)
					{
						string strMessage = string.Format("The specified resource failed to obtain a license as license expired(Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
					catch(LicenseNotFoundException)
					{
						string strMessage = string.Format("The specified resource failed to obtain a license (Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
					catch(LicenseInvalidException)
					{
						string strMessage = string.Format("The specified resource failed to obtain a license (Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
				}
				else
				{
					try 
					{
															
						if(licensingPolicy.IsInUseLicense(new Guid(strResGuid)))
						{
							base.OnFHMessage (path);
						}
						else
						{
							if (inUse < totalLicenses && !expired)
							{
								base.OnFHMessage (path);
								
								if(resourceGuid.Count >1 && !licensingPolicy.IsInUseLicense(new Guid(strResGuid)))
								{
									licensingPolicy.RequestLicense(new Guid(strResGuid));
									ChangeResourceStatus(strResGuid,strKeyname,strKeyValue);
								}
							}
							else
							{
								if(expired)
								{
									throw new LicenseExpiredException(new Guid(ProductGuid.ToString()));
								}
								else
								{
									throw new LicenseExceededException(new Guid(ProductGuid.ToString()));
								}
							}
						} 
					} 
					catch (LicenseExceededException) 
					{
						string strMessage = string.Format("The specified resource failed to obtain a license as license exceeded(Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
					catch(LicenseExpiredException)
					{
						string strMessage = string.Format("The specified resource failed to obtain a license as license expired(Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
					catch(LicenseNotFoundException)
					{
						string strMessage = string.Format("The specified resource failed to obtain a license (Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
					catch(LicenseInvalidException)
					{
						string strMessage = string.Format("The specified resource failed to obtain a license (Product: {0})", ProductGuid.ToString());
						EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");
					}
						
				}
								
			}
			else
			{				
				string strMessage = string.Format("The specified resource failed to obtain a license as license expired(Product: {0})", ProductGuid.ToString());
				EventLog.ReportWarning(strMessage, "LicenseManager::RequestLicense");				
			}
		}
		/// <summary>
		/// Runs spGetMyResourceStatus with the guid and key, then uses the procedure's output guid.
		/// That item is loaded writeable and its AssetState is set to ActiveStatusGuid. Any error,
		/// including a failed cast or an invalid guid, is logged as a warning and rolled back, and
		/// nothing is thrown to the caller.
		/// </summary>
		public void ChangeResourceStatus(string strResGuid,string strKeyName, string strKeyValue)
		{
			using (DatabaseContext ctx = DatabaseContext.GetContext(true))
			{
				try
				{
                    SqlCommand cmd = (SqlCommand)ctx.CreateCommand();
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.CommandText = "spGetMyResourceStatus";
					SqlParameter param0 = new SqlParameter("@resGuid", SqlDbType.NVarChar, 500);
					param0.Value = strResGuid;
					SqlParameter param1 = new SqlParameter("@KeyName", SqlDbType.NVarChar, 100);
					param1.Value = strKeyName;
					SqlParameter param2= new SqlParameter("@KeyValue", SqlDbType.NVarChar, 100);
					param2.Value = strKeyValue;
					SqlParameter param3 = new SqlParameter("@strGuid", SqlDbType.NVarChar, 500);
					param3.Direction = ParameterDirection.Output;
					cmd.Parameters.Add(param0);
					cmd.Parameters.Add(param1);
					cmd.Parameters.Add(param2);
					cmd.Parameters.Add(param3);
					cmd.ExecuteNonQuery();
					// The parameter is overwritten with the procedure's output, so the item
					// updated below is the one the procedure names, not necessarily the input
					// guid.
					strResGuid=cmd.Parameters["@strGuid"].Value.ToString();
					
					EventLog.ReportVerbose(strResGuid, "LicenseManager::ChangeResourceStatus");
					if(!strResGuid.Equals(string.Empty))
					{
						ComputerResource computerItem=(ComputerResource)Item.GetItem(new Guid(strResGuid),ItemLoadFlags.Writeable);
                        // Saves only when the state differs, so a resource that is already active
                        // causes no write.
                        if (computerItem.AssetState != Brareza.ServerInventory.Constants.Guids.ActiveStatusGuid)
						{
                            computerItem.AssetState = Brareza.ServerInventory.Constants.Guids.ActiveStatusGuid;
							computerItem.Save();
						}
					}
				}
				catch(System.Exception exp)
				{
					EventLog.ReportWarning(exp.Message);
					if(ctx.CanCommit)
					{ 
						ctx.Rollback();
					}				
				}
				finally
				{
					if (ctx.CanCommit)
					{
						ctx.Commit();
					}
				}
			}
		}
	}
}
