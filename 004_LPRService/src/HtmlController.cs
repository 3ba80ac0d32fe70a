/*
 * Serves the service's web admin pages. Each action reads or changes the shared configuration from
 * Static<AppConfig>.V(), the monitors from the injected ILPRServiceImpl, or a database reached
 * through LocalDispatcher. It then renders a named view, or plain lines, through
 * ControllerBase.CreateHtmlResponse. Posts that change servers or channels, and the activation
 * post, end by redirecting to the matching list or index page. Channel-scoped actions get the
 * channel id, server uid and monitor from GetCommonChannelRelatedContext, and most of them then
 * look the server and channel up again in the configuration. License actions call ServerMonitor
 * first and then RefreshLicense, which reloads the license and restarts recognition.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using DbProvider;
using Ralsavel.Internal.LibCommon;
using LPRService.Database;
using LPRService.Interfaces;
using LPRService.Interop;
using LPRService.Models;
using Newtonsoft.Json;
using NLog;
using PSql = DbProvider.PSql;


namespace LPRService
{
    public partial class HtmlController : ControllerBase
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Kept for monitor lists, init state, embedded module pages and restarts; the same
        /// instance is also handed to the base constructor.
        /// </summary>
        private readonly ILPRServiceImpl _svc_impl;

        public HtmlController(ILPRServiceImpl svc) : base(svc)
        {
            _svc_impl = svc;
        }

        [HttpGet]
        public HttpResponseMessage Index()
        {
            // A non-empty "x" query parameter only sets ChangeLicense on the license info before
            // it goes to the Index view.
            var lic = ServerMonitor.GetLicenseInfo();
            if (!string.IsNullOrEmpty(QueryParameters["x"]))
                lic.ChangeLicense = true;

            return CreateHtmlResponse(Views.Index.Name, CreateViewModel(lic));
        }

        [HttpGet]
        public HttpResponseMessage Log()
        {
            // If the logs folder does not exist, GetFiles throws DirectoryNotFoundException; an
            // empty folder yields an empty page.
            string logs_path = Path.Combine(ProductInfo.VendorDataPath, "logs");
            var files = new DirectoryInfo(logs_path).GetFiles();
            List<string> lines = new List<string>();
            if (files.Length > 0) {
                // Takes the file whose name sorts last, not the newest by modification time, and
                // outputs its full path, a blank line, then all of its lines.
                string latest_fp = files.OrderBy(x => x.Name).Last().FullName;
                lines.Add(latest_fp);
                lines.Add("");
                lines.AddRange(File.ReadAllLines(latest_fp));
            }
            return CreateHtmlResponse(lines);
        }

        [HttpGet]
        public HttpResponseMessage Settings()
        {
            var config = Static<AppConfig>.V().GetConfigCopy();
            // The four password fields are set to null before the config reaches the Settings
            // view, so the page gets no password values.
            config.HttpPassword = null;
            config.DatabasePassword = null;
            config.TagsDatabasePassword = null;
            config.TagsImportDatabasePassword = null;

            return CreateHtmlResponse(Views.Settings.Name, CreateViewModel(config));
        }

        [HttpGet]
        public HttpResponseMessage ConfigHelp()
        {
            return CreateHtmlResponse(Views.ConfigHelp.Name, new ViewModel<object>(null));
        }

        [HttpGet]
        public HttpResponseMessage Monitors()
        {
            var mons = _svc_impl.GetMonitors();
            // With no monitor list the action returns null instead of a response.
            if (mons == null)
                return null;
            // Reuses the Servers view; the Select is lazy, so GetServerConfig runs only when the
            // view enumerates the sequence.
            IEnumerable<ServerConfig> servers = mons.Select(m => m.GetServerConfig());
            return CreateHtmlResponse(Views.Servers.Name, servers);
        }

        [HttpGet]
        public HttpResponseMessage Servers()
        {
            var servers = Static<AppConfig>.V().Servers();
            return CreateHtmlResponse(Views.Servers.Name, servers);
        }

        [HttpGet]
        public HttpResponseMessage AddServer()
        {
            var cf = new ServerConfig();
            return CreateHtmlResponse(Views.AddServer.Name, cf);
        }

        [HttpPost]
        public HttpResponseMessage AddServer(ServerConfig cf)
        {
            // Clears binding errors so that only the check below decides whether the form is shown
            // again.
            foreach (var pair in ModelState)
                pair.Value.Errors.Clear();

            // An empty host, an empty user or a port outside 0..65535 all report the same Host
            // error; the GET overload re-renders a new blank ServerConfig, so the posted values
            // are not shown again.
            if (string.IsNullOrWhiteSpace(cf.Host) ||
                string.IsNullOrWhiteSpace(cf.User) ||
                cf.Port < 0 || cf.Port > 65535) {

                ModelState.AddModelError("Host", "Server host should not be empty");
                return AddServer();
            }

            Static<AppConfig>.V().AddServer(cf);
            return CreateRedirectResponse("/html/Servers");
        }

        [HttpPost]
        public HttpResponseMessage RemoveServer(ServerConfig server_config)
        {
            Static<AppConfig>.V().RemoveServer(server_config);
            return CreateRedirectResponse("/html/Servers");
        }

        [HttpPost]
        public HttpResponseMessage EditServer(ServerConfig server_config)
        {
            // A null body, for example one that could not be bound, returns a plain-text "Error"
            // instead of a redirect.
            if (server_config == null)
                return CreateHtmlResponse("Error", MimeType.Text);

            Static<AppConfig>.V().UpdateServer(server_config);
            return CreateRedirectResponse("/html/Servers");
        }


        [HttpGet]
        public HttpResponseMessage Channels()
        {
            var monitors = _svc_impl.GetMonitors();

            // Flattens the channels of every monitor, drops the ones flagged ServerChannel, and
            // stays null when GetMonitors returns null.
            var monitor_channels = monitors?.SelectMany(x => x.GetChannels()).Where(x => !x.ServerChannel).ToList();
            var server_confs = Static<AppConfig>.V().Servers();
            var channels = new List<SimpleChannel>();
            // The listed channels come from the configuration, one SimpleChannel per configured
            // channel of each server; monitors only decide the Active flag.
            foreach (var server in server_confs)
                channels.AddRange(server.Channels.Select(x => new SimpleChannel(x, server)));
            foreach (var cf_channel in channels)
            {
                // A configured channel is active only if a non-server monitor channel has the same
                // Id, has ServerUid equal to the server Guid's ToString(), and is Active. Example:
                // config channel 3 on server U is active if a monitor reports channel 3 for
                // U.ToString() with Active true. Two such matches make SingleOrDefault throw.
                var mch = monitor_channels?.SingleOrDefault(mc =>
                    mc.Id == cf_channel.Id
                    && mc.ServerUid == cf_channel.ServerUid.ToString()
                    && !mc.ServerChannel
                    && mc.Active);
                cf_channel.Active = mch != null;
            }
            // Sorts by Id only; channels with the same Id on different servers keep their order,
            // because OrderBy is stable.
            channels = channels.OrderBy(x => x.Id).ToList();

            return CreateHtmlResponse(Views.Channels.Name, channels);
        }

        [HttpGet]
        public HttpResponseMessage AddChannel()
        {
            var app_cf = Static<AppConfig>.V();
            var cf = new ChannelConfig();
            // The form offers only connected servers, and the frame-mode option follows the
            // license's IsUnlim flag.
            var useable_servers = app_cf.Servers().Where(s => s.Connected);
            cf.AvailableServers = useable_servers;
            cf.ShowFrameMode = app_cf.LicenseInfo.IsUnlim;
            return CreateHtmlResponse(Views.AddChannel.Name, cf);
        }

        [HttpPost]
        public HttpResponseMessage AddChannel(ChannelConfig cf)
        {
            // A channel with Id 0 or a blank Name is answered with a one-line page instead of
            // being stored.
            if (cf.Id == 0 || string.IsNullOrWhiteSpace(cf.Name))
                return CreateHtmlResponse(new[] { "Server not found" });

            // A zero frame width or height also stops the add with a one-line page.
            if (cf.FrameWidth == 0 || cf.FrameHeight == 0)
                return CreateHtmlResponse(new[] { "An internal error has occured" });

            Static<AppConfig>.V().AddChannel(cf);
            return CreateRedirectResponse("/html/Channels");
        }

        [HttpPost]
        public HttpResponseMessage RemoveChannel(ChannelConfig channel_config)
        {
            Static<AppConfig>.V().RemoveChannel(channel_config);
            return CreateRedirectResponse("/html/Channels");
        }

        /// <summary>
        /// Carries what GetCommonChannelRelatedContext resolved from the request. Each caller
        /// handles a null context in its own way: an exception, an error page, or a "-" token.
        /// </summary>
        private class ChannelRelatedContext
        {
            public bool Valid { get; set; }
            public uint ChannelId { get; set; }
            public Guid ServerUid { get; set; }
            public ServerMonitor Monitor { get; set; }
        }

        [HttpGet]
        public HttpResponseMessage EditChannel()
        {
            var ctx = GetCommonChannelRelatedContext();
            // Without a channel context this GET throws instead of rendering an error page.
            if (ctx == null)
                throw new InvalidOperationException();

            var app_cf = Static<AppConfig>.V();
            // The server is looked up first, and the channel lookup uses ?. so a missing server
            // does not fail before its error page; duplicate uids or ids make SingleOrDefault
            // throw.
            var server_cf = app_cf.Servers().SingleOrDefault(sv => sv.Uid == ctx.ServerUid);
            var channel_cf = server_cf?.Channels.SingleOrDefault(ch => ch.Id == ctx.ChannelId);
            if (server_cf == null)
                return CreateHtmlResponse(new[] { "Error: Server not found" });
            if (channel_cf == null)
                return CreateHtmlResponse(new[] { "Error: Channel not found" });

            // Finds the monitor for the server by UidMatchPredicate, then that monitor's
            // ServerChannel entry with the same Id. This is the opposite filter from Channels(),
            // which drops ServerChannel entries. A match replaces the configured Name in the form.
            var mon = _svc_impl.GetMonitors()
                .SingleOrDefault(m =>
                    ServerConfig.UidMatchPredicate(m.GetServerConfig(), server_cf));
            var monitor_channel = mon?.GetChannels()
                .SingleOrDefault(ch => ch.ServerChannel && ch.Id == channel_cf.Id);
            if (monitor_channel != null)
                channel_cf.Name = monitor_channel.Name;

            channel_cf.EditMode = true;
            // Only this server is listed, and the AddChannel view is reused in edit mode.
            channel_cf.AvailableServers = new List<ServerConfig> { server_cf };
            channel_cf.ShowFrameMode = app_cf.LicenseInfo.IsUnlim;
            return CreateHtmlResponse(Views.AddChannel.Name, channel_cf);
        }

        [HttpPost]
        public HttpResponseMessage EditChannel(ChannelConfig channel_config)
        {
            if (channel_config == null)
                return CreateHtmlResponse("Error", MimeType.Text);

            var app_cf = Static<AppConfig>.V();

            // Every edit trims the name and sets Reload to 1 before UpdateChannel stores the
            // channel.
            channel_config.Name = channel_config.Name.TrimWhitespace();
            channel_config.Reload = 1;

            app_cf.UpdateChannel(channel_config);
            return CreateRedirectResponse("/html/Channels");
        }

        [HttpGet]
        public HttpResponseMessage ChannelSettingsProfile()
        {
            var app_cf = Static<AppConfig>.V();
            var ctx = GetCommonChannelRelatedContext();
            if (ctx == null)
                return CreateHtmlResponse("<div>Error</div>", MimeType.Text);

            var server_cf = app_cf.Servers().SingleOrDefault(sv => sv.Uid == ctx.ServerUid);
            var channel_cf = server_cf?.Channels.SingleOrDefault(ch => ch.Id == ctx.ChannelId);

            // The query value "p" set to "~" edits the current channel config; any other value is
            // used as a key into ConfigProfiles. If either lookup gives null, a default
            // ChannelConfig is used.
            var prof = QueryParameters["p"];
            bool edit_mode = prof == "~";
            var cf = edit_mode ? channel_cf : new ConfigProfiles()[prof];

            if (cf == null)
                cf = new ChannelConfig();

            if (edit_mode)
                cf.EditMode = true;
            else {
                // view bounds
                cf.Top = 0.25f;
                cf.Left = 0.25f;
                cf.Width = 0.5f;
                cf.Height = 0.5f;
            }

            cf.AvailableServers = new ServerConfig[] { server_cf };
            cf.ShowFrameMode = app_cf.LicenseInfo.IsUnlim;

            var view_model = CreateViewModel(cf);
            // The form uses the alternate layout and is rendered once; the HTML text is then read
            // synchronously through .Result and wrapped again as an Html response.
            view_model.Layout = "LPRService.Views.Layout_Alt.cshtml";
            return CreateHtmlResponse(CreateHtmlResponse(Views.EditChannelForm.Name, view_model).Content.ReadAsStringAsync().Result, MimeType.Html);
        }

        [HttpGet]
        public HttpResponseMessage Maintenance()
        {
            var info = _svc_impl.GetInitState();
            // The init state string is shown as a single-line page.
            return CreateHtmlResponse(new[] { info });
        }

        [HttpGet]
        public HttpResponseMessage CreateLiveToken()
        {
            var ctx = GetCommonChannelRelatedContext();
            // Without a channel context the JSON is {"token":"-"} instead of a Guid.
            if (ctx == null)
                return CreateHtmlResponse(JsonConvert.SerializeObject(new { token = "-" }), MimeType.Json);

            var guid = Guid.NewGuid();
            // The new Guid is registered with the monitor for the channel id; if Monitor is null
            // the token is still returned but not registered.
            ctx.Monitor?.CreateLiveToken(ctx.ChannelId, guid.ToString());
            return CreateHtmlResponse(JsonConvert.SerializeObject(new { token = guid }), MimeType.Json);
        }

        [HttpGet]
        public HttpResponseMessage Tags()
        {
            var app_cf = Static<AppConfig>.V();
            var local_dispatcher = Static<LocalDispatcher>.V();
            // Loads every tag row through TagConfig's external or cache connection.
            var tags = TagConfig.UseExternalOrCacheConnection(dbc => dbc.QueryEx(cmd => cmd.Select<TagConfig>().ReadAny()));

            // The default column names Comment1 and Comment2 are replaced only when exactly two
            // non-blank names are configured; one blank entry or three names keep the defaults.
            var addtn_columns = new[] { "Comment1", "Comment2" };
            if (app_cf.AdditionalTagColumns != null
                && app_cf.AdditionalTagColumns.Length == 2
                && !app_cf.AdditionalTagColumns.Any(string.IsNullOrWhiteSpace))
                Array.Copy(app_cf.AdditionalTagColumns, addtn_columns, 2);

            // The tag page becomes read-only if tag import is configured, or if any InstanceConfig
            // row in the tag database has ImportActive set to a non-zero value.
            bool imports_readonly = local_dispatcher.Dispatch(app_cf.GetTagDbConfig(),
                dbc => dbc.QueryEx(cmd => cmd.Select<InstanceConfig>().ReadAny().Any(x => x.ImportActive != 0)));

            var tv_data = new TagsViewData {
                Tags = tags,
                ColumnNames = addtn_columns,
                Readonly = app_cf.TagImportConfigured || imports_readonly
            };
            var response = CreateHtmlResponse(Views.Tags.Name, tv_data);
            // No-cache, no-store and max-age 0 headers stop the browser from reusing a stored copy
            // of the tag list.
            response.Headers.CacheControl = new CacheControlHeaderValue {NoCache = true, NoStore = true, MustRevalidate = true, MaxAge = TimeSpan.Zero};
            return response;
        }

        [HttpGet]
        public HttpResponseMessage Tags2()
        {
            return CreateHtmlResponse(Views.Tags2.Name, new object());
        }

        [HttpGet]
        public HttpResponseMessage ExportTags()
        {
#pragma warning disable 4014
            var cf = Static<AppConfig>.V();
            var response = Request.CreateResponse();
            // The lambda runs when the response body is written, after the action has returned.
            // Each tag row is turned into CSV and written as UTF-8 bytes while it is read, so the
            // table is never held in one buffer. Closing the stream ends the body.
            response.Content = new PushStreamContent( (output_stream, content, context) => {
                TagConfig.UseExternalOrCacheConnection((DbConnection dbc) => {
                    dbc.QueryEx(cmd => cmd.Select<TagConfig>().ReadAny(rdr => {
                        string row_str = new TagConfig(rdr).ToCsv();
                        byte[] row_data = System.Text.Encoding.UTF8.GetBytes(row_str);
                        output_stream.Write(row_data, 0, row_data.Length);
                    }));
                });
                output_stream.Close();
            });
            // CSV content type plus an attachment disposition make the browser download the file
            // as Export.csv.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue(ControllerBase.MimeTypeToString(MimeType.Csv));
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "Export.csv" };

            return response;
#pragma warning restore 4014
        }

        [HttpGet]
        public HttpResponseMessage Results()
        {
            var cf = Static<AppConfig>.V();
            var ctx = GetCommonChannelRelatedContext();
            if (ctx == null)
                throw new InvalidOperationException();

            var server_cf = cf.Servers().SingleOrDefault(sv => sv.Uid == ctx.ServerUid);
            var channel_cf = server_cf?.Channels.SingleOrDefault(ch => ch.Id == ctx.ChannelId);
            if (server_cf == null)
                return CreateHtmlResponse(new[] { "Error: Server not found" });
            if (channel_cf == null)
                return CreateHtmlResponse(new[] { "Error: Channel not found" });

            var p = QueryParameters["p"];
            // A missing "p" means page 1; a non-numeric value makes int.Parse throw.
            int page = string.IsNullOrWhiteSpace(p) ? 1 : int.Parse(p);

            var local_dispatcher = Static<LocalDispatcher>.V();
            // 150 rows per page, so page 3 is requested as LIMIT 300,150.
            const int PAGESIZE = 150;
            List<InteropPlate> entries = null;

            local_dispatcher.Dispatch(cf.GetDbConfig(), dbc => {

                // Selects the channel's rows with act not 0, and exposes prev_Id as CollapseId for
                // the collapsing step below.
                string sql_str = $"SELECT *, prev_Id as CollapseId FROM {ApplicationStorage.RESULTS_VIEW_NAME} WHERE cw = {channel_cf.Id} AND act <> 0";

                string from_date = QueryParameters["from"];
                string to_date = QueryParameters["to"];
                // The date filter applies only when both ends are given. "from" is cut to midnight
                // and "to" is moved to the next midnight, so giving the same day twice covers that
                // whole day. An unparsable value becomes DateTime.MinValue.
                if (!string.IsNullOrWhiteSpace(from_date) && !string.IsNullOrWhiteSpace(to_date)) {
                    DateTime.TryParse(from_date, out var from_date_parsed);
                    DateTime.TryParse(to_date, out var to_date_parsed);
                    from_date_parsed = from_date_parsed.Date;
                    to_date_parsed = to_date_parsed.Date.AddDays(1);
                    sql_str +=$" AND (crtm BETWEEN '{from_date_parsed.ToString(Util.DATETIME_FORMAT)}' AND '{to_date_parsed.ToString(Util.DATETIME_FORMAT)}')";
                }

                string plate_qry = QueryParameters["plate"];
                if (!string.IsNullOrWhiteSpace(plate_qry)) {
                    // The plate query is upper-cased and '*' becomes the SQL '%' wildcard. Every
                    // character other than letters, digits, %, _, - and space is then dropped, so
                    // "ab*1" becomes "AB%1".
                    plate_qry = plate_qry.ToUpperInvariant().Replace('*', '%');
                    plate_qry = new string(plate_qry.Where(c => char.IsLetterOrDigit(c) || c == '%' || c == '_' || c == '-' || c == ' ').ToArray());
                    sql_str += $" AND plate LIKE '{plate_qry}'";
                }

                string tag_qry = QueryParameters["tagsqty"];
                if (!string.IsNullOrWhiteSpace(tag_qry)) {
                    // The tag count filter is added only when "tagsqty" parses as an integer.
                    if (int.TryParse(tag_qry, out var tag_qry_n)) {
                        sql_str += $" AND total_tags = {tag_qry_n}";
                    }
                }

                entries = dbc.QueryEx(sql_cmd => {
                    // Rows come newest first. The predicate given to ReadAnyConditional keeps only
                    // rows not flagged Inactive, so a page can hold fewer than 150 rows.
                    sql_cmd.CommandText = sql_str + $" ORDER BY time_stamp DESC LIMIT {(page-1)*PAGESIZE},{PAGESIZE}";
                    return sql_cmd.Select<InteropPlate>().ReadAnyConditional(x => !x.Inactive);
                });

                // collapse repeated, if enabled
                int last_collapse_id = 0;
                // Keeps only the first, and newest, row of each run of consecutive rows with the
                // same CollapseId. A null Id, a null CollapseId, or an active row with CollapseId
                // 0 ends the run. Example: CollapseIds 7, 7, 5, 7 keep the first row, the third
                // row and the fourth row.
                if (!App.Config.NoCollapse && entries.Count > 0) {
                    for (int i = 0; i < entries.Count; i++) {
                        var v = entries[i];

                        if (v.Id == null || (v.Active != 0 && v.CollapseId == 0) || v.CollapseId == null)
                            last_collapse_id = 0;
                        else {
                            if (v.CollapseId == last_collapse_id) {
                                // Steps the index back after a removal so that the row moved into
                                // this slot is still checked.
                                entries.RemoveAt(i);
                                i--;
                                continue;
                            }
                            last_collapse_id = v.CollapseId.Value;
                        }
                    }
                }

            });

            // The raw query string is passed on so the view can keep the current filters.
            return CreateHtmlResponse(Views.Results.Name, new ResultsData {
                    Plates = entries,
                    ChannelName = channel_cf.Name,
                    ChannelId = channel_cf.Id,
                    Query = Request.RequestUri.ParseQueryString()
            });
        }

        [HttpGet]
        public async Task<HttpResponseMessage> Details(Guid? option)
        {
#pragma warning disable 162
            // The lookups run on a thread-pool task, and the response is awaited.
            return await Task.Run(() => {
                InteropPlate ip = null;
                var guid = option ?? Guid.Empty;

                var app_cf = Static<AppConfig>.V();
                const string GET_DETAILS_SQL = "SELECT * FROM `{0}` WHERE `Id`={1}";

                Static<LocalDispatcher>.V().Dispatch(app_cf.GetDbConfig(), dbc => {
                    ip = dbc.QueryEx(cmd => {
                        var select = cmd.Select<InteropPlate>();
                        // The Guid is bound as a parameter, and only the view name is formatted
                        // into the backquoted table name.
                        cmd.CommandText = string.Format(GET_DETAILS_SQL, ApplicationStorage.RESULTS_VIEW_NAME, select.BindParameter(guid));
                        return select.ReadFirstOrDefault();
                    });
                    // An unknown Id leaves ip null, and an empty InteropPlate is rendered.
                    if (ip == null)
                        return;

                    // The template name falls back to "n/a" when GetTemplate finds nothing for
                    // TemplateId.
                    var t = GetTemplate(ip.TemplateId);
                    if (t != null)
                        ip.TemplateName = t.Name;
                    else
                        ip.TemplateName = "n/a";

                    ip.References = dbc.QueryEx(cmd => {
                        var select = cmd.Select<RefInteropPlate>();
                        // References to the plate are ordered by ascending Id.
                        string sql = $"SELECT * FROM `{ApplicationStorage.REFERENCES_VIEW_NAME}` WHERE `PlateId` = {select.BindParameter(guid)} ORDER BY Id ASC";
                        cmd.CommandText = sql;

                        return select.ReadAny();
                    });

                    // Each reference is given the parent's AdditionalData and AdditionalData1
                    // values so the view can show them on each reference row.
                    foreach (var referenceInteropPlate in ip.References)
                    {
                        referenceInteropPlate.AdditionalData = ip.AdditionalData;
                        referenceInteropPlate.AdditionalData1 = ip.AdditionalData1;
                    }
                });

                return CreateHtmlResponse(Views.Details.Name, ip ?? new InteropPlate());
            });
#pragma warning restore 162
        }

        [NonAction]
        private void RefreshLicense()
        {
            // The license is reloaded first, and recognition is then restarted through the service
            // so that it uses the new license.
            LPRService.GetLicense();
            _svc_impl.RestartLPR();
        }

        [HttpPost]
        public HttpResponseMessage PutActivation(LicenseInfo li)
        {
            // A blank activation code stops with a plain-text "Err" before any license files are
            // moved.
            if (string.IsNullOrWhiteSpace(li.ActivationCode))
                return CreateHtmlResponse("Err", MimeType.Text);

            // Order: MoveDtkLicense, then SetActivation, then RefreshLicense, then a redirect to
            // Index.
            LPRService.MoveDtkLicense();

            ServerMonitor.SetActivation(li.ActivationCode);
            RefreshLicense();
            return CreateRedirectResponse("/html/Index");
        }

        [HttpGet]
        public HttpResponseMessage OnlineActivation()
        {
            return CreateHtmlResponse(Views.OnlineActivation.Name, new LicenseInfo());
        }

        [HttpGet]
        public HttpResponseMessage OfflineActivation()
        {
            // The offline form shows the system id from ServerMonitor.GetSystemId for the user to
            // take elsewhere.
            var li = new LicenseInfo{
                SystemId = ServerMonitor.GetSystemId("z")
            };

            return CreateHtmlResponse(Views.OfflineActivation.Name, li);
        }

        [HttpPost]
        public HttpResponseMessage License(LicenseInfo li)
        {
            // After MoveDtkLicense, a request either asks for a trial or sets the posted license
            // text, and the license is then refreshed in both cases.
            LPRService.MoveDtkLicense();

            if (li.RequestTrial)
                ServerMonitor.RequestTrial();
            else
                ServerMonitor.SetLicense(li.Text);

            RefreshLicense();
            return CreateHtmlResponse("ok", MimeType.Html);
        }

        [HttpGet]
        public HttpResponseMessage GetModuleIndex()
        {
            // Loads the embedded index page of the module "TestModule" and renders it inside the
            // EmbeddedHtml view.
            var index_page = _svc_impl.GetModuleIndexEmbedded("TestModule");

            var model = new EmbeddedHtml{
                HtmlText = index_page
            };
            return CreateHtmlResponse(Views.EmbeddedHtml.Name, model);
        }
    }
}
