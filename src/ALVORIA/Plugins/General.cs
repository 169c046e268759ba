/*
 * Static helpers for plugins that store debug text as CRM records, read from a CRM global setting
 * whether logging is enabled, and gzip-compress strings to Base64 and back. Every method locks the
 * same static object, so within a process none of these calls overlap, not even a compression call
 * with a CRM write. ReadLogStatus can also switch debugging off process-wide through
 * Debugger.DebuggingIsActive and stop the debugger it is given. Compress and Decompress share one
 * format: a 4-byte length of the UTF-8 text followed by the gzip data, all Base64-encoded.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using ALVORIA.CrmDataProvider.BrimeZa;

namespace ALVORIA.Plugins
{
    public static class General
    {
        #region Locking

        static object locker = new object();

        #endregion

        public static void WriteLogtoEntity(IOrganizationService inservice, StringBuilder inDebugmessage, string inProductname, Guid inrequestID, string inticks, int inlogfilecounter, string inPluginName, Boolean inBusinessogicTriggered, string nameSuffix = "")
        {
            lock (locker)
            {
                Entity debuglog;
                int i = 0;
                int logwriter = 0;
                inPluginName += nameSuffix;
                // The text is split into records of 100000 characters. For example, 250000
                // characters with counter 0 and plugin name "P" give subjects "P", "P_0:1" and
                // "P_0:2", holding 100000, 100000 and 50000 characters. An empty builder creates
                // no record.
                while (i < inDebugmessage.Length)
                {
                    //Write crm record object
                    debuglog = new Entity("alvoria_productlog");

                    // The counter appears in the subject when it is non-zero, and every chunk
                    // after the first carries both counter and chunk index, e.g. counter 3 gives
                    // "P_3", then "P_3:1".
                    if (inlogfilecounter == 0)
                    {
                        if (logwriter == 0)
                        {
                            debuglog.Attributes.Add("alvoria_subject", inPluginName);
                        }
                        else
                        {
                            debuglog.Attributes.Add("alvoria_subject", inPluginName + "_" + inlogfilecounter + ":" + logwriter);
                        }
                    }
                    else
                    {
                        if (logwriter == 0)
                        {
                            debuglog.Attributes.Add("alvoria_subject", inPluginName + "_" + inlogfilecounter);
                        }
                        else
                        {
                            debuglog.Attributes.Add("alvoria_subject", inPluginName + "_" + inlogfilecounter + ":" + logwriter);
                        }
                    }
                    debuglog.Attributes.Add("alvoria_ticks", inticks);
                    debuglog.Attributes.Add("alvoria_businesslogictriggered", inBusinessogicTriggered);
                    debuglog.Attributes.Add("alvoria_name", inProductname);
                    debuglog.Attributes.Add("alvoria_requesttrackingid", inrequestID.ToString());

                    // The test is strictly greater, so a remainder of exactly 100000 characters
                    // goes through the else branch as the final chunk.
                    if (inDebugmessage.Length > i + 100000)
                    {
                        debuglog.Attributes.Add("alvoria_description", inDebugmessage.ToString(i, 100000));
                    }
                    else
                    {
                        debuglog.Attributes.Add("alvoria_description", inDebugmessage.ToString(i, inDebugmessage.Length - i));
                    }
                    // If Create throws, records already created remain, the exception leaves the
                    // method, and the builder is not cleared.
                    inservice.Create(debuglog);
                    i += 100000;
                    logwriter++;
                }
                // Empties the caller's builder so a later call does not write the same text again.
                inDebugmessage.Clear();
            }
        }

        public static bool ReadLogStatus(IOrganizationService service, IDebugger inIntermediateDebugger)
        {
            return ReadLogStatus(service, inIntermediateDebugger, "BrimeZa Plugins", "Enable_Logging");
        }

        public static bool ReadLogStatus(IOrganizationService service, IDebugger inIntermediateDebugger, string productName, string settingsName)
        {
            lock (locker)
            {
                Boolean returnvalue = false;
                try
                {
                    if (inIntermediateDebugger != null)
                    {
                        inIntermediateDebugger.Information("Reading settings from crm");
                    }
                    // Matches a global setting by its own name and by the name of its linked
                    // settings group, fetching only alvoria_value.
                    QueryExpression lQuery = new QueryExpression("alvoria_globalsetting");

                    //Define filter
                    LinkEntity andFilerLinkEntity = lQuery.AddLink("alvoria_settingsgroup", "alvoria_settingsgroupid", "alvoria_settingsgroupid");
                    andFilerLinkEntity.LinkCriteria.AddCondition("alvoria_name", ConditionOperator.Equal, productName);
                    lQuery.Criteria.AddCondition("alvoria_name", ConditionOperator.Equal, settingsName);
                    lQuery.ColumnSet = new ColumnSet("alvoria_value");


                    if (inIntermediateDebugger != null)
                    {
                        inIntermediateDebugger.Information("Retrieve settings");
                    }
                    EntityCollection results = service.RetrieveMultiple(lQuery);
                    if (inIntermediateDebugger != null)
                    {
                        inIntermediateDebugger.Information("Setting retrieved");
                    }
                    if (inIntermediateDebugger != null)
                    {
                        inIntermediateDebugger.Information("Number of settings returned: " + results.Entities.Count);
                    }
                    // Only exactly one match counts; zero or several leave the result false. The
                    // value is lower-cased before comparing, so "True" and "TRUE" also enable
                    // logging.
                    if (results.Entities.Count == 1)
                    {
                        try
                        {
                            // A missing or null alvoria_value throws here and is treated as
                            // false.
                            if (results.Entities[0].Attributes["alvoria_value"].ToString().ToLower() == "true")
                            {
                                returnvalue = true;
                            }
                        }
                        catch
                        {
                            if (inIntermediateDebugger != null)
                            {
                                inIntermediateDebugger.Information("Definition error between Excel and CRM");
                            }
                            returnvalue = false;
                        }
                    }
                    if (!returnvalue)
                    {
                        // Nothing in this method sets the flag back to true, so an enabled result
                        // leaves it as it was.
                        ALVORIA.CrmDataProvider.BrimeZa.Debugger.DebuggingIsActive = false;
                        // A disabled result also stops the passed debugger, when there is one,
                        // and turns debugging off process-wide.
                        if (inIntermediateDebugger != null)
                        {
                            inIntermediateDebugger.StopMemberDebugging(null);
                        }
                    }
                    else
                    {
                        // This branch only writes a different message; the return value is the
                        // same for both product names.
                        if (productName == "NitroSoap Plugin")
                        {
                            if (inIntermediateDebugger != null)
                            {
                                inIntermediateDebugger.Information("File path: ");
                            }
                        }
                        else
                        {
                            if (inIntermediateDebugger != null)
                            {
                                inIntermediateDebugger.Information("Debugging active so write log data");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (inIntermediateDebugger != null)
                    {
                        inIntermediateDebugger.Information("Error retrieving log setting from CRM: " + ex.Message);
                    }
                    // A failure in the query or in the debugger calls returns true without
                    // touching DebuggingIsActive, so logging counts as enabled when the setting
                    // cannot be read.
                    return true;
                }
                if (inIntermediateDebugger != null)
                {
                    inIntermediateDebugger.Information("Status logging: " + returnvalue);
                }
                return returnvalue;
            }
        }


        public static string Compress(string text)
        {
            lock (locker)
            {
                byte[] buffer = Encoding.UTF8.GetBytes(text);
                MemoryStream ms = new MemoryStream();
                // leaveOpen is true so ms stays usable after the gzip stream is disposed. Disposal
                // flushes the last compressed block, so the bytes are read only after the using
                // block.
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    zip.Write(buffer, 0, buffer.Length);
                }

                // Rewinds before reading; a single Read is enough because a MemoryStream returns
                // all the bytes it holds up to the requested count.
                ms.Position = 0;

                byte[] compressed = new byte[ms.Length];
                ms.Read(compressed, 0, compressed.Length);

                byte[] gzBuffer = new byte[compressed.Length + 4];
                System.Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
                // The first four bytes hold the UTF-8 byte count, not the character count: "héllo"
                // has 5 characters but 6 bytes, so 6 is stored. BitConverter uses the machine's
                // byte order, and Decompress reads it back the same way.
                System.Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
                return Convert.ToBase64String(gzBuffer);
            }
        }

        public static string Decompress(string compressedText)
        {
            lock (locker)
            {
                byte[] gzBuffer = Convert.FromBase64String(compressedText);
                using (MemoryStream ms = new MemoryStream())
                {
                    // The stored length sizes the output buffer; if the gzip data yields fewer
                    // bytes, the rest stays zero and decodes as NUL characters.
                    int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                    ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                    byte[] buffer = new byte[msgLength];

                    // Rewinds after writing, otherwise the gzip reader would start at the end of
                    // the stream.
                    ms.Position = 0;
                    using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        // A single Read may return fewer bytes than requested, so reading goes on
                        // until the buffer is full or the data ends.
                        int offset = 0, count;
                        while (offset < buffer.Length && (count = zip.Read(buffer, offset, buffer.Length - offset)) > 0)
                        {
                            offset += count;
                        }
                    }

                    return Encoding.UTF8.GetString(buffer);
                }
            }
        }
    }
}
