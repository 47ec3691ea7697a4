/*
 * Loads the report schema once, on first access to Schema, from two XML files under the
 * application's resource root. A file missing on disk is first copied there from the embedded
 * resource, but that load still reads the embedded copy. Later loads find the disk files, which
 * can then be edited. The loaded dictionary maps table names to table definitions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Fenbeno.Connectors.Google.AdWordsConnector
{
    internal static class AdWordsSchema
    {
        const string tablesXmlResPath = "Fenbeno.Connectors.Google.AdWordsConnector.Resources.Adwords.Tables.xml";
        const string fieldsXmlResPath = "Fenbeno.Connectors.Google.AdWordsConnector.Resources.Adwords.Fields.xml";

        static readonly string resourceRoot;
        static readonly string tablesXmlDrivePath;
        static readonly string fieldsXmlDrivePath;

        static IDictionary<string, AdWordsTable> schema;
        public static IDictionary<string, AdWordsTable> Schema
        {
            get
            {
                // Built only once, and later calls return the same dictionary. If loading throws,
                // schema stays null and the next access tries again.
                if (schema == null)
                {
                    Update();
                }
                return schema;
            }
        }

        static AdWordsSchema()
        {
            resourceRoot = Base.ServerContext.GetAppResourceRoot() + @"\Google\Adwords";
            tablesXmlDrivePath = Path.Combine(resourceRoot, "Adwords.Tables.xml");
            fieldsXmlDrivePath = Path.Combine(resourceRoot, "Adwords.Fields.xml");
        }

        static void Update()
        {
            AdWordsDataConnectorLogger.LogDebug(typeof(AdWordsSchema), nameof(Update));
            // Existence is checked before copying, so a freshly copied file is not read in this
            // run; the stream below comes from the embedded resource instead.
            bool fields_exists = File.Exists(fieldsXmlDrivePath);
            if (!fields_exists) CopyResOnDrive(fieldsXmlResPath, fieldsXmlDrivePath);
            bool tables_exists = File.Exists(tablesXmlDrivePath);
            if (!tables_exists) CopyResOnDrive(tablesXmlResPath, tablesXmlDrivePath);

            using (Stream fields = fields_exists ? File.OpenRead(fieldsXmlDrivePath) :
                                                   Assembly.GetCallingAssembly().GetManifestResourceStream(fieldsXmlResPath))
            {
                using (Stream tables = tables_exists ? File.OpenRead(tablesXmlDrivePath) :
                                                       Assembly.GetCallingAssembly().GetManifestResourceStream(tablesXmlResPath))
                {
                    schema = AdWordsXmlSchemaReader.Load(tables, fields);
                }
            }
        }

        static void CopyResOnDrive(string resPath, string filePath)
        {
            AdWordsDataConnectorLogger.LogDebug(typeof(AdWordsSchema), nameof(CopyResOnDrive),
                                      $"Res: '{resPath}'\n" +
                                      $"Dest. file: '{filePath}'");
            try
            {
                using (Stream resstream = Assembly.GetCallingAssembly().GetManifestResourceStream(resPath))
                {
                    // A missing resource raises here and reaches the outer catch, which logs it
                    // and rethrows.
                    if (resstream == null)
                        throw new ArgumentNullException("stream", $"Couldn't read resource at '{resPath}'.");
                    try
                    {
                        Directory.CreateDirectory(resourceRoot);
                        // FileMode.Create overwrites any existing file at that path.
                        using (var fileStream = new FileStream(filePath, FileMode.Create))
                        {
                            resstream.CopyTo(fileStream);
                        }
                    }
                    catch(Exception ex)
                    {
                        // Disk errors are logged and swallowed. The schema still loads from the
                        // embedded resource, and the copy is tried again on the next load.
                        AdWordsDataConnectorLogger.LogError(typeof(AdWordsSchema), $"Can't copy '{resPath}' to '{filePath}'.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                AdWordsDataConnectorLogger.LogError(typeof(AdWordsSchema), ex);
                // The new exception keeps only the message; the original type and stack trace
                // remain only in the log.
                throw new Exception(ex.Message);
            }
        }
    }
}
