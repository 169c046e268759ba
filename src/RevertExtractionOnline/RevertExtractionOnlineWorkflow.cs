/*
 * Restores documents into the attachments of an email: Execute finds the email's annotations whose
 * file name ends in "solwrk", reads a location out of each body and calls
 * RevertDocumentToOriginalLocation. That method reads connection settings from configuration
 * records, then fetches the document through DownloadMSOSharePointDocument for http locations, or
 * otherwise through MADFS with a plain authenticated GET as fallback. A fetched document replaces
 * the annotation body, the file name loses its last seven characters and
 * alvoria_backedupexternally becomes "false"; when nothing is fetched the annotation stays as it
 * is.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using Microsoft.Xrm.Sdk.Messages;
using ALVORIA.CrmDataProvider.NetworkIO;
using System.Security.Principal;
using Microsoft.Win32;
using System.Net;
using System.Threading;


namespace RevertExtractionOnline
{
    public class RevertExtractionOnlineWorkflow : CodeActivity
    {
        [RequiredArgument]
        [Input("Revert attachment extraction for")]
        [ReferenceTarget("email")]
        public InArgument<EntityReference> EMail { get; set; }

        /// <summary>
        /// An error on a single annotation is traced and skipped, while an error outside that loop
        /// is traced and rethrown, so the workflow step fails.
        /// </summary>
        protected override void Execute(CodeActivityContext executionContext)
        {
            ITracingService trace = null;
            PluginData pd = null;
            Guid localRequestID = Guid.NewGuid();

            try
            {
                trace = executionContext.GetExtension<ITracingService>();
                trace.Trace("Before testing scope");

                try
                {
                    trace.Trace("Testing scope");

                    IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
                    IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
                    // Service calls run as the user in the workflow context, so the records read
                    // and updated are those that user can reach.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                    // PluginData bundles the service, context, request ID and tracing;
                    // RevertDocumentToOriginalLocation reads its Service.
                    pd = new PluginData(service);
                    pd.ExecutionContext = executionContext;
                    pd.ActiveWorkflowInstance = this;
                    pd.context = context;
                    pd.localRequestID = localRequestID;
                    pd.ITracing = trace;

                    trace.Trace("In Execute");

                    trace.Trace("CrmWorkFlow: " + context.MessageName);

                    Entity ent = null;
                    trace.Trace("Get EMail Entity");

                    Guid entityid = EMail.Get(executionContext).Id;
                    trace.Trace("Get EMail Entity Done");
                    // Only the email's "email" column is loaded; its value is what links
                    // annotations to this email in the query below.
                    ent = service.Retrieve("email", entityid, new ColumnSet("email"));

                    if (ent != null)
                    {
                        trace.Trace("Entity succesfully retrieved");
                    }
                    else
                    {
                        trace.Trace("Entity not retrieved");
                    }
                    trace.Trace("Entity Name: " + ent.LogicalName);
                    trace.Trace("CrmWorkFlow Done: " + context.MessageName);

                    trace.Trace("Retrieving triggering annotation");
                    if (ent == null)
                    {
                        trace.Trace("Cannot find primary entity");
                        return;
                    }

                    trace.Trace("Querying annotations of the email");
                    QueryExpression qe = new QueryExpression("annotation");
                    qe.ColumnSet = new ColumnSet(true);
                    // Matches annotations whose "email" attribute equals that value;
                    // ColumnSet(true) loads every column, because both filename and documentbody
                    // are read below.
                    qe.Criteria.AddCondition("email", ConditionOperator.Equal, ent.Attributes["email"]);

                    EntityCollection annotations = pd.Service.RetrieveMultiple(qe);

                    trace.Trace("Annotations retrieved");
                    foreach (Entity annotation in annotations.Entities)
                    {
                        trace.Trace("Annotation filename: " + annotation["filename"].ToString());
                        // ToLower makes the suffix test case-insensitive, so "Report.pdf.SOLWRK"
                        // qualifies as well as "report.pdf.solwrk".
                        if (annotation["filename"].ToString().ToLower().EndsWith("solwrk"))
                        {
                            trace.Trace("Found Attachment File to restore document");

                            // A failure for one annotation, such as a malformed body, is traced
                            // here and the loop goes on to the next annotation.
                            try
                            {
                                Guid emailid = ent.Id;
                                Guid attachmentid = annotation.Id;

                                trace.Trace("Trigger from email: " + emailid);
                                trace.Trace("Trigger from annotation: " + attachmentid);

                                // documentbody holds base64, decoded here as UTF-16 text that
                                // carries the document location between markers.
                                string emailBody = annotation["documentbody"].ToString();
                                trace.Trace("Raw Attachment: " + emailBody);
                                var base64Bytes = Convert.FromBase64String(emailBody);
                                emailBody = new UnicodeEncoding().GetString(base64Bytes);
                                trace.Trace("Converted Attachment: " + emailBody);

                                // The location is the text after the first "##" up to the next
                                // "@@": "a##loc@@b" gives "loc". Because empty entries are
                                // removed, a body that starts with "##" puts the location at index
                                // 0, so index 1 is missing; that throws and is caught below.
                                string documentlocation = emailBody.Split(new string[] { "##" }, StringSplitOptions.RemoveEmptyEntries)[1];
                                documentlocation = documentlocation.Split(new string[] { "@@" }, StringSplitOptions.RemoveEmptyEntries)[0];
                                trace.Trace("Document   Location found (raw)... Storing: " + documentlocation);
                                
                                trace.Trace("Will now revert the document with access via SP.");
                                
                                RevertDocumentToOriginalLocation(pd, documentlocation, emailid, attachmentid, trace);

                            }
                            catch (Exception excep)
                            {
                                trace.Trace(excep.ToString());
                            }
                        }
                    }
                    trace.Trace("After testing scope");
                }
                catch (Exception workflowException)
                {
                    trace.Trace(workflowException.ToString());
                    throw;
                }
            }
            catch (Exception ex)
            {
                trace.Trace(ex.ToString());
                throw;
            }
        }


        /// <summary>
        /// Loads the settings, fetches the document at Path and overwrites annotation annotationID
        /// with it. Any exception is traced along with its inner chain and rethrown to Execute's
        /// per-annotation catch.
        /// </summary>
        private void RevertDocumentToOriginalLocation(PluginData pd, string Path, Guid emailID, Guid annotationID, ITracingService trace)
        {
            try
            {
                trace.Trace("Retrieving MSO Service Configuration");

                ManualADFS MADFS = new ManualADFS(trace);
                trace.Trace("Initialized MADFS sucessfully...");
                
                // Selects configuration records named by one of six keys and linked to the profile
                // named "AttachmentExtraction", so records of other profiles are ignored.
                var configurations = new QueryExpression("alvoria_mso_adfs_configuration");
                configurations.ColumnSet = new ColumnSet(new string[] { "alvoria_name", "alvoria_value" });
                configurations.Criteria.AddCondition("alvoria_name", ConditionOperator.In, new string[] { "MSOPassword", "MSOLocation", "MSOUsername", "MSOUrl", "MSOLibraries", "MSOSite" });

                LinkEntity profile = configurations.AddLink("alvoria_mso_adfs_profile", "alvoria_mso_adfs_profileid", "alvoria_mso_adfs_profileid");
                profile.LinkCriteria.AddCondition("alvoria_name", ConditionOperator.Equal, "AttachmentExtraction");

                EntityCollection ecConfigurations = pd.Service.RetrieveMultiple(configurations);

                string spPass = null;
                string spURL = null;
                string spSite = null;

                // Names are compared in lower case, so stored keys match in any casing. Only
                // MSOPassword, MSOLocation and MSOSite are kept, and when two records share a key
                // the later one wins.
                foreach (Entity conf in ecConfigurations.Entities)
                {
                    string name = null;

                    // A record lacking alvoria_name or alvoria_value throws on the indexer; the
                    // catch traces the key and moves on to the next record.
                    try
                    {
                        name = (conf.Attributes["alvoria_name"].ToString().ToLower());

                        var value = conf.Attributes["alvoria_value"].ToString();
                        if (name == "MSOPassword".ToLower())
                            spPass = value;
                        else if (name == "MSOLocation".ToLower())
                            spURL = value;
                        else if (name == "MSOSite".ToLower())
                            spSite = value;

                        trace.Trace("Key found: " + name);
                    }
                    catch
                    {
                        trace.Trace("Cannot unpack value for key " + name);
                    }                    
                }

                var settings = new Dictionary<string, string>();

                string credentialsstring = string.Empty;
                string spUserName = string.Empty;
                string spPassword = string.Empty;

                try
                {
                    trace.Trace("Retrieving Configuration for Document Extractions");


                    // MSOPassword is stored reversed and base64 encoded: reversing it, decoding it
                    // and reading the bytes as UTF-8 gives "credentials|user|password". Because
                    // empty parts are dropped, "a||c" puts c into the user name. A bad value is
                    // traced without stopping the restore.
                    if (!string.IsNullOrEmpty(spPass))
                    {
                        var config = Convert.FromBase64String(new string(spPass.Reverse().ToArray()));
                        string newString = System.Text.Encoding.UTF8.GetString(config);

                        string[] settingstuple = newString.Split("|".ToArray(), StringSplitOptions.RemoveEmptyEntries);

                        credentialsstring = settingstuple[0];
                        if (settingstuple.Length >= 2)
                            spUserName = settingstuple[1];
                        if (settingstuple.Length >= 3)
                            spPassword = settingstuple[2];

                    }
                }
                catch (Exception error)
                {
                    trace.Trace(error.ToString());
                }
                				
				trace.Trace("Configuration settings retrieved");
			

		        if (settings.ContainsKey("credentialsstring"))
			        credentialsstring = settings["credentialsstring"];
		
		        if (settings.ContainsKey("spUserName"))
			        spUserName = settings["spUserName"];

		        if (settings.ContainsKey("spPassword"))
			        spPassword = settings["spPassword"];
		
		        string password = string.Empty;
                // The password part is itself base64 of UTF-16 text; when it doesn't decode, the
                // raw text is used as the password.
                if (!string.IsNullOrEmpty(spPassword))
                {
                    try
                    {
                        byte[] base64Bytes = Convert.FromBase64String(spPassword);
                        password = new UnicodeEncoding().GetString(base64Bytes);
                        trace.Trace("Path to store documents locally converted");
                    }
                    catch
                    {
                        password = spPassword;
                    }
                }

				trace.Trace("After configuration");

                trace.Trace("Connection settings prepared");
                // new Uri throws on an empty or relative credentials string; the empty catch keeps
                // such tracing failures from stopping the restore.
                try
                {
                    trace.Trace("User: " + spUserName);
                    trace.Trace("Password set: " + !string.IsNullOrEmpty(password));
                    trace.Trace("MSO Url: " + new Uri(credentialsstring).GetLeftPart(UriPartial.Authority));
                    trace.Trace("MSO Site: " + spSite);
                }
                catch
                {
                }

                // An empty location leaves the annotation unchanged and returns without error.
                if (string.IsNullOrEmpty(Path))
                    return;

				MemoryStream documentStream = null;
				// Locations starting with "http" in any casing go to
				// DownloadMSOSharePointDocument, with the MSOLocation value as its settings
				// string; all other locations are fetched with the decoded user and password.
				if (Path.ToLower().StartsWith("http"))
				{
					documentStream = DownloadMSOSharePointDocument(Path, spURL, trace);
					Path = Path.Substring(7).Trim(new char[] {'/', '\r', '\n'});
				}
				else
				{
					try
					{					
						MsoCookies cookies = MADFS.GetToken(spUserName, password, new Uri(credentialsstring).GetLeftPart(UriPartial.Authority), spSite);
						
						// Both prefixes are removed wherever they occur in the path, not only at
						// its start.
						Path = Path.Replace("sv:", string.Empty);
						Path = Path.Replace("ov:", string.Empty);
						
						trace.Trace("We will now replace" + Path);
						documentStream = MADFS.GetFile(Path, cookies);
					}
					catch
					{

						// The prefixes are stripped again because the exception may have come
						// before the Replace calls above. A failure of this GET is only traced,
						// which leaves documentStream null.
						try
						{
                            trace.Trace("Path is : " + Path);
                            Path = Path.Replace("sv:", string.Empty);
                            Path = Path.Replace("ov:", string.Empty);

                            HttpWebRequest webRequest = WebRequest.Create(Path) as HttpWebRequest;
							webRequest.Method = "GET";
							webRequest.Credentials = new NetworkCredential(spUserName, password);
							webRequest.UserAgent = "(get)";

							using (WebResponse serverResponse = webRequest.GetResponse())
							{
							Stream receiveStream = serverResponse.GetResponseStream();
							
							// The response is copied in 1024-byte chunks until Read returns 0,
							// then rewound so the document is read from its start.
							Byte[] read = new Byte[1024];
                            MemoryStream memoryStream = new MemoryStream();
						
							int bytes;
							while((bytes = receiveStream.Read(read, 0, read.Length))  != 0)
								memoryStream.Write(read,0, bytes);

							// ContentLength is the header value and is -1 when the server sends
							// none, so this count can differ from the bytes actually copied.
							trace.Trace("File has been retrieved (" + serverResponse.ContentLength + " bytes).");
							receiveStream.Close();
							memoryStream.Seek(0, SeekOrigin.Begin);
							documentStream = memoryStream;
							}
							
						}
						catch (Exception faildown)
						{
							trace.Trace("Failed to download from SharePoint {0}", faildown.ToString());
						}
					}
				}
                				
                if (documentStream != null)
                {
				    trace.Trace("Before if" + documentStream.Position + " - " + documentStream.Length);
				
				    // The local-file paths in DownloadMSOSharePointDocument leave the stream at
				    // its end. Rewinding only makes the traced position 0, because ToArray below
				    // copies the whole content whatever the position.
				    if (documentStream.CanSeek)
					    documentStream.Seek(0, SeekOrigin.Begin);
				
				    trace.Trace("After if" + documentStream.Position + " - " + documentStream.Length);

                    // Only these four columns are loaded, so only they go back in the Update
                    // below.
                    Entity ent = pd.Service.Retrieve("annotation", annotationID, new ColumnSet("documentbody", "filename", "alvoria_backedupexternally", "email"));

                    if (ent != null)
                    {
                        ent.Attributes["documentbody"] = System.Convert.ToBase64String(documentStream.ToArray());
                        // Drops the last seven characters, the length of ".solwrk":
                        // "report.pdf.solwrk" becomes "report.pdf".
                        ent.Attributes["filename"] = ent.Attributes["filename"].ToString().Substring(0, ent.Attributes["filename"].ToString().Length-7);
                        trace.Trace("File restored under name as: " + ent.Attributes["filename"]);
                        ent.Attributes["alvoria_backedupexternally"] = "false";

                        pd.Service.Update(ent);
                    }                    
                }
                else
                {
                    trace.Trace("The extract is not needed any longer.");
                }
            }
            catch (Exception ex)
            {
                // Each inner exception is traced in turn before the rethrow; Execute's
                // per-annotation catch then traces the exception once more.
                trace.Trace(ex.ToString());
                Exception subexp = ex.InnerException;
                while (subexp != null)
                {
                    trace.Trace(subexp.ToString());
                    subexp = subexp.InnerException;
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the document at url as a MemoryStream, or null when it is found neither at a
        /// path this process can read nor through the registry handoff. settingsstring carries
        /// "key|value" pairs separated by ";", of which only credentialsstring and spPassword are
        /// used.
        /// </summary>
        private MemoryStream DownloadMSOSharePointDocument(String url, String settingsstring, ITracingService trace)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            string credentialsstring = string.Empty;
            string spUserName = string.Empty;
            string spPassword = string.Empty;
			
			try
			{
                trace.Trace("Reading download settings");
                if (!string.IsNullOrEmpty(settingsstring))
                {
				    string[] items = settingsstring.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    foreach (string item in items)
                    {
                        string[] tuple = item.Split("|".ToCharArray());
                        settings.Add(tuple[0], tuple[1]);
					    trace.Trace("Settings found: " + tuple[0]);
                    }
                }
			}
			catch (Exception ex)
			{
				trace.Trace(ex.ToString());
			}
			
			trace.Trace("Retrieving settings");
			
            if (settings.ContainsKey("credentialsstring"))
            {
                credentialsstring = settings["credentialsstring"];
            }            
			
			if (settings.ContainsKey("spPassword"))
            {
                spPassword = settings["spPassword"];
            }			

        WindowsImpersonationContext wic = null;
        Microsoft.Win32.RegistryKey key;

        string sourceSite = string.Empty;
        spUserName = credentialsstring;

        if (!string.IsNullOrEmpty(credentialsstring))
        {
            trace.Trace("Credentialsstring is " + credentialsstring);

            if (spUserName.IndexOf("@") > 0)
            {
                string[] domainpart = spUserName.Split('@');

                spUserName = domainpart[0];
                sourceSite = domainpart[1];
            }
            else if (spUserName.IndexOf(@"\") > 0)
            {
                string[] domainpart = spUserName.Split('\\');

                spUserName = domainpart[1];
                sourceSite = domainpart[0];
            }

            trace.Trace("Impersonate user: " + sourceSite + "\\" + spUserName);

            // A failed logon returns null, and the file access below then runs under the process's
            // own identity.
            wic = NetworkSecurity.ImpersonateUser(sourceSite, spUserName, spPassword, LogonType.LOGON32_LOGON_NETWORK, LogonProvider.LOGON32_PROVIDER_DEFAULT, trace);
        }

        string path = url.Substring(7).Trim(new char[] { '/', '\r', '\n' });
        trace.Trace("Searching file:"+path);
            // Stays null when no file is found, so the caller leaves the annotation as it is.
            MemoryStream memoryStream = null;
            try
            {
            // The buffer is sized to the file length and filled by a single Read, so the returned
            // stream is left positioned at its end.
            if (System.IO.File.Exists(path))
            {
                using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    trace.Trace("File has been retrieved locally.");
                    memoryStream = new MemoryStream();
                    Byte[] read = new Byte[fileStream.Length];
                    fileStream.Read(read, 0, (int)fileStream.Length);
					memoryStream.Write(read,0, (int)fileStream.Length);
                    trace.Trace("File has been retrieved (" + fileStream.Length + " bytes).");
                }
            }
            else
            {
                trace.Trace("File " + path + " cannot be found locally. We will use the back up app");

                // Otherwise the request goes to the back up app through the registry. A value
                // named by a new GUID under this HKLM key holds "path|tempfile|" followed by
                // base64 of the UTF-16 text "domain;user;password".
                key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ALVORIA CRM\BrimeZa Workflow\DownloadBackup");
                if (key != null)
                {
                    string datafile = Path.GetTempPath();
                    string requestid = Guid.NewGuid().ToString();
                    // The expected download target is the temp folder plus the source file name:
                    // "srv/share/a.docx" gives "a.docx" in the temp folder.
                    datafile = Path.Combine(datafile, Path.GetFileName(path));
                    key.SetValue(
                        requestid, path + "|" + datafile + "|" + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(sourceSite + ";" + spUserName + ";" + spPassword)));

                    string value = string.Empty;
                    // Polls once a second, at most 30 times (about 30 seconds), until the value
                    // reads "end" in any casing.
                    for (int i = 0; (value != "end" && i < 30); i++)
                    {
                        Thread.Sleep(1000);
                        value = key.GetValue(requestid, string.Empty).ToString().ToLower();
                    }
                    // The request holds the user's credentials: it goes once it is answered or
                    // the wait is over.
                    key.DeleteValue(requestid, false);
                    // Only an "end" answer leads to reading the temp file; if the file is missing
                    // after that, the result stays null.
                    if (value == "end")
                    {
                        trace.Trace("Document downloaded from local machine to: " + datafile);
                if (System.IO.File.Exists(datafile))
                {
                    using (FileStream fileStream = new FileStream(datafile, FileMode.Open, FileAccess.Read))
                    {
                        trace.Trace("File has been retrieved locally.");
                        memoryStream = new MemoryStream();
                        Byte[] read = new Byte[fileStream.Length];
                        fileStream.Read(read, 0, (int)fileStream.Length);
						memoryStream.Write(read,0, (int)fileStream.Length);
                        trace.Trace("File has been retrieved (" + fileStream.Length + " bytes).");
                    }
                }
                else
        {
                    trace.Trace("File " + path + " cannot be found locally or via back up app.");
                }
                    }
                    else
                    {
                        trace.Trace("Wait for backup app timed out.");
                    }
                }
            }
            }
            finally
            {
			// Impersonation ends in finally, so it is undone whether the read succeeds or throws.
			if (wic != null)
            {
                trace.Trace("Undoing impersonation");
                wic.Undo();
			}
            }
			
			return memoryStream;
        }

    }
}
