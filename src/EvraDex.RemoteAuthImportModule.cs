/*
 * An ASP.NET HTTP module that, when the RemoteAuthSupport customization is on, reads a username
 * from a configured server variable on matching requests and, in a background task, creates or
 * updates that user's row in the Users table from other server variables. Init first runs a
 * one-time static setup: log4net from Web.config, logon settings from Logon.dbc, the username
 * variable name, header-to-column mappings filtered against the real Users columns, and a sliding
 * cache policy. On each request, PreRequestHandlerExecute copies the request collections and
 * passes them to ProcessRequest. ProcessRequest skips names already held in MemoryCache.Default;
 * for any other name it calls UpdateUserFromRequest, which caches the name once the SQL reports
 * affected rows. All state is static, so it is shared by every HttpApplication instance in the app
 * domain.
 */
using RalbeTec.WebModules.EvraDex.Properties;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace RalbeTec.WebModules.EvraDex
{
    /// <summary>
    /// ASP.NET may create several HttpApplication instances, and each one calls Init, so setup work
    /// guarded by the static flag runs once per app domain.
    /// </summary>
    public class RemoteAuthImportModule : IHttpModule
    {
        private static readonly ILog log = LogManager.GetLogger("RemoteAuthImportModule");

        // This application-level cache is used to monitor which users we've processed in the last X minutes. 
        private static readonly ObjectCache ProcessedUsernames = MemoryCache.Default;
        /// <summary>
        /// Name of the server variable that carries the username, read in InitializeModule with a
        /// default of HTTP_REMOTE_USER.
        /// </summary>
        private static string _httpRemoteAuthVariable = String.Empty;
        /// <summary>
        /// Keys are server variable names and values are Users column names; it only holds mappings
        /// whose column exists in the database.
        /// </summary>
        private static Dictionary<string, string> _headerMappings = new Dictionary<string, string>();
        /// <summary>
        /// Built from Settings.CacheMinutes; with the default of 120, a cached username expires
        /// after 120 minutes without access.
        /// </summary>
        private static CacheItemPolicy _cachePolicy;
        /// <summary>
        /// Set only as the last step of InitializeModule, so if setup throws part way, the next
        /// Init call runs the whole setup again.
        /// </summary>
        private static bool _moduleInitialized = false;

        public string ModuleName
        {
            get { return "RemoteAuthImportModule"; }
        }

        /// <summary>
        /// InitializeModule is called outside the try block, so a failure there (for example, the
        /// database query in ConfigureHeaderMappings) propagates out of Init.
        /// </summary>
        public void Init(HttpApplication application)
        {
            InitializeModule(application);
            log.Debug("Initializing application");

            try
            {
                // Event handlers are attached only when the flag is true; otherwise the module
                // does no per-request work.
                if (RalbeTec.Configuration.Customization.Create().ReadBoolean("RemoteAuthSupport", false))
                {
                    log.Debug("RemoteAuthSupport is configured. Setting up events to process requests.");
                    application.PreRequestHandlerExecute += new EventHandler(Application_PreRequestHandlerExecute);
                    application.Disposed += new EventHandler(Application_Disposed);
                    application.Error += new EventHandler(Application_Error);
                }
                else
                {
                    log.Warn("RemoteAuthSupport is not configured.");
                }
            }
            catch (Exception e)
            {
                log.Error("Unable to initialize module. " + e.Message);
            }
        }

        private void Application_Error(object sender, EventArgs e)
        {
            log.Error("Error occurred.");
            try
            {
                // If sender is not an HttpApplication, the as-cast yields null and the resulting
                // exception is logged by the catch below.
                var exception = (sender as HttpApplication).Context.Server.GetLastError();
                log.Error(exception);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Unable to retrieve server error. {0}", ex.Message);
                log.Debug(ex);
            }
        }

        private void Application_Disposed(object sender, EventArgs e)
        {
            log.Debug("Application Disposed");
        }

        /// <summary>
        /// HeaderMappings has the form "var=Column||var=Column"; the default "barcode=SSN" yields
        /// {barcode: SSN}. An entry without '=' throws IndexOutOfRangeException on x[1], and a
        /// repeated variable name throws in ToDictionary.
        /// </summary>
        private static void ConfigureHeaderMappings()
        {
            lock (_headerMappings)
            {
                var allPossibleHeaders = Settings.Default.HeaderMappings.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Split('='))
                    .ToDictionary(x => x[0], x => x[1]);

                // Look up valid user fields for this database.
                var userFields = new List<string>();
                using (var conn = RalbeTec.Configuration.Settings.CreateConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // Reads the column names of every table named Users in the connected database;
                    // the IndexOf check below drops repeated names.
                    cmd.CommandText = "SELECT DISTINCT COLUMN_NAME FROM INFORMATION_SCHEMA.Columns WHERE TABLE_NAME = 'Users'";
                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var columnName = Convert.ToString(reader[0]);
                            if (userFields.IndexOf(columnName) == -1)
                                userFields.Add(columnName);
                        }
                    }
                }

                // Column names are compared ignoring case, and the mapping's own spelling is kept,
                // so "ssn" matches a column SSN and is stored as "ssn". Mappings to columns that
                // do not exist are dropped.
                var validHeaderMappings = allPossibleHeaders.Where(kvp => userFields.Any(s => s.Equals(kvp.Value, StringComparison.OrdinalIgnoreCase)));
                log.InfoFormat("Valid User Fields from mappings: {0}", String.Join(", ", validHeaderMappings.Select(kvp => kvp.Value)));

                // The dictionary is cleared and refilled while the lock is held.
                _headerMappings.Clear();
                foreach (var httpHeader in validHeaderMappings)
                {
                    _headerMappings.Add(httpHeader.Key, httpHeader.Value);
                }
            }
        }

        private void InitializeModule(HttpApplication application)
        {
            if (_moduleInitialized)
                return;
            RalbeTec.Configuration.Settings.ApplicationName = "Remote Auth Import Module";
            RalbeTec.Configuration.Settings.Product = RalbeTec.Core.Product.Manage;

            // if the app has a Web.config, configure log4net with its settings
            if (System.IO.File.Exists(application.Context.Server.MapPath("~/Web.config")))
            {
                // ConfigureAndWatch also reloads the log4net settings whenever Web.config changes.
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new System.IO.FileInfo(application.Context.Server.MapPath("~/Web.config")));
            }

            log.Debug("Application Start");
            try
            {
                // Load the Logon.dbc file from the application root
                RalbeTec.Configuration.Settings.InitializeLogonSettings(System.IO.Path.Combine(application.Context.Server.MapPath("~/"), "Logon.dbc"));
            }
            catch (Exception exc)
            {
                log.Warn("ERROR: Unable to find logon.dbc");
                if (log.IsDebugEnabled)
                {
                    log.Debug(exc);
                }
            }

            _httpRemoteAuthVariable = RalbeTec.Configuration.Customization.Create().ReadString("RemoteAuthUserVariable", "HTTP_REMOTE_USER");
            ConfigureHeaderMappings();
            // SlidingExpiration restarts the expiry countdown each time the entry is accessed.
            _cachePolicy = new CacheItemPolicy { SlidingExpiration = TimeSpan.FromMinutes(Settings.Default.CacheMinutes) };
            _moduleInitialized = true;
        }

        private static void LogNameValueCollection(string collectionName, NameValueCollection collection)
        {
            // SelectMany over GetValues emits one log line per value, so a key with two values is
            // logged twice.
            var variables = collection.AllKeys.SelectMany(collection.GetValues, (k, v) => new { key = k, value = v });
            foreach (var nv in variables)
            {
                log.DebugFormat("{0}[{1}] = {2}", collectionName, nv.key, nv.value);
            }
        }

        private void UpdateUserFromRequest(NameValueCollection serverVariables, NameValueCollection httpHeaders, string username)
        {
            log.Debug(String.Format("User {0} not in cache. Attempting to update user record with values from HTTP request", username));

            // If the user record needs to be updated...
            try
            {
                using (var conn = RalbeTec.Configuration.Settings.CreateConnection())
                using (var cmd = conn.CreateCommand())
                {
                    var setClause = new StringBuilder();
                    foreach (var httpHeader in _headerMappings)
                    {
                        // Check that the server variable is populated
                        log.Debug(String.Format("Looking for header {0}", httpHeader.Key));
                        if (!String.IsNullOrEmpty(serverVariables[httpHeader.Key]))
                        {
                            log.Debug(String.Format("{0}: {1}", httpHeader.Key, serverVariables[httpHeader.Key]));
                            setClause.AppendFormat("{0} = @{0},", httpHeader.Value);
                            cmd.Parameters.Add(new SqlParameter(httpHeader.Value, serverVariables[httpHeader.Key]));
                        }
                        else
                        {
                            log.Debug(String.Format("Request does not contain the {0} header", httpHeader.Key));
                        }
                    }
                    // Removes the trailing comma left by the last appended assignment.
                    var updateStatement = setClause.ToString().Trim(',');

                    // There's no point to be running an update statement if no parameters were found.
                    if (!String.IsNullOrEmpty(updateStatement))
                    {
                        conn.Open();
                        // Handle the case where the user record doesn't already exist
                        cmd.CommandText = String.Format(@"IF NOT EXISTS (SELECT Username FROM Users WHERE Username = @BaseUsername) BEGIN INSERT INTO Users 
(Username, SSN, FirstName, LastName, NVTGC, Cleared, ExpirationDate, AuthType) VALUES (@BaseUsername, N'', N'', N'', @NVTGC, N'NEW', DateAdd(dd, 365, GetDate()), N'Default') END; UPDATE Users SET {0} WHERE Username = @BaseUsername", updateStatement);
                        cmd.Parameters.Add("@BaseUsername", System.Data.SqlDbType.NVarChar).Value = username;
                        cmd.Parameters.Add("@NVTGC", System.Data.SqlDbType.NVarChar).Value = Settings.Default.DefaultNvtgc;

                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            // There must be at least one updated row, so add the name to the cache.
                            log.Info(String.Format("Updated user record {0} and added to cache.", username));
                            if (log.IsDebugEnabled)
                            {
                                for (int i = 0; i < cmd.Parameters.Count; i++)
                                {
                                    // Only @BaseUsername is left out of the debug log; @NVTGC is
                                    // logged with the mapped columns.
                                    if (!cmd.Parameters[i].ParameterName.Equals("@BaseUsername"))
                                        log.DebugFormat("{0} updated to {1}", cmd.Parameters[i].ParameterName, cmd.Parameters[i].Value);
                                }
                            }
                            // MemoryCache.Add leaves an existing entry unchanged if another task
                            // cached the same name first.
                            ProcessedUsernames.Add(username, DateTime.Now, _cachePolicy);
                        }
                        else
                            log.Warn(String.Format("Update did not affect any rows. Username {0} may not exist.", username));
                    }
                    else
                    {
                        log.Warn(String.Format("No data to update for {0}", username));
                        if (log.IsDebugEnabled)
                        {
                            LogNameValueCollection("ServerVariables", serverVariables);
                            LogNameValueCollection("HttpHeaders", httpHeaders);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Exceptions are logged and swallowed, and the name is not cached, so the next
                // matching request tries the update again.
                log.ErrorFormat("Error updating user record. {0}", exc.Message);
                log.Error(exc);
            }
        }

        private void ProcessRequest(NameValueCollection serverVariables, NameValueCollection requestHeaders, string username)
        {
            // The task runs without being awaited, so the request continues at once; all database
            // errors are caught inside UpdateUserFromRequest.
            Task.Factory.StartNew(() =>
            {
                log.Debug(String.Format("Starting request handling task for user {0}", username));
                // A cached name skips all database work until its entry expires.
                if (ProcessedUsernames.Contains(username))
                {
                    log.Debug(String.Format("Found user in cache: {0}. Added to cache at {1}.", username, ProcessedUsernames[username]));
                    return;
                }
                else
                {
                    // Found a record that wasn't in the cache; update it and add it to the cache.
                    UpdateUserFromRequest(serverVariables, requestHeaders, username);
                }
                log.Debug(String.Format("Completed request handling task for user {0}", username));
            });
        }

        private void Application_PreRequestHandlerExecute(Object sender, EventArgs e)
        {
            // Create HttpApplication and HttpContext objects to access request and response properties. 
            HttpApplication application = (HttpApplication)sender;

            // Case-insensitive substring match: any path that contains Resources.RequestFilePath
            // anywhere is processed, and all other paths are skipped.
            if (application.Request.FilePath.IndexOf(Resources.RequestFilePath, StringComparison.OrdinalIgnoreCase) == -1)
            {
                log.DebugFormat("Ignoring request for {0}", application.Request.FilePath);
                return;
            }

            // Looking for a single  variable first, so that the whole collection of Server Variables is copied into a new
            // NameValueCollection only when a user name is found. This might not be a great approach and we may need to revisit it. The idea here
            // is to keep the code that runs in each request to a minimum, so that we have identified a value in the
            // header that will work and then pass that off to an async worker task to perform all the heavy lifting.
            var httpVariable = application.Request.ServerVariables[_httpRemoteAuthVariable];
            // A missing or empty username variable only produces a warning, plus a dump of both
            // collections when debug logging is on.
            if (!String.IsNullOrEmpty(httpVariable))
            {
                // The task may run after the request has ended, so it gets copies made while the request is live.
                ProcessRequest(new NameValueCollection(application.Request.ServerVariables), new NameValueCollection(application.Request.Headers), httpVariable);
            }
            else
            {
                log.WarnFormat("RemoteAuthUsername ({0}) not found in server variables.", _httpRemoteAuthVariable);
                if (log.IsDebugEnabled)
                {
                    LogNameValueCollection("ServerVariables", application.Request.ServerVariables);
                    LogNameValueCollection("HttpHeaders", application.Request.Headers);
                }
            }
        }

        /// <summary>
        /// There is nothing per-instance to release; the event handlers and the static state live
        /// as long as the application.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
