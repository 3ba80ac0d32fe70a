/*
 * Background work of the recognition service. Each MaybeReconnect call reconnects dropped
 * monitors, and every IMPORT_EVERY_TICKS calls it queues a tag import on the thread pool. The
 * import waits for the handed-over tags, writes them to the tag database, then refreshes the tag
 * cache only when the tags' hash has changed. Search requests are answered by filtering stored
 * plates in memory and pushing each match through the monitor. A plate's frame is converted from
 * I420 to a JPEG under the frame tree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DbProvider;
using Ralsavel.Internal.LibCommon;
using LPRService.Interop;
using Newtonsoft.Json;
using DB = LPRService.Database;

namespace LPRService
{
    // The recognition's background work: tag import and cache, reconnection, search answers and frames.
    partial class LPRImpl
    {
        // Re-import the external tags every this many reconnect ticks (15 s each)
        const int IMPORT_EVERY_TICKS = 240;

        /// <summary>
        /// Returns at once; the work runs on a thread-pool thread, so callers such as
        /// MaybeReconnect are not held up by the wait of up to a minute.
        /// </summary>
        void ImportOrUpdateTags()
        {
            log.Trace(LF.Func);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    UpdateInstanceConfig();
                    // LPRImport hands the external tags over IPC (HandOverTags)
                    if (Static<AppConfig>.V().TagImportConfigured)
                    {
                        StartLPRImport(null);
                        // On timeout the tag database is left as it is, but the cache is still
                        // refreshed below.
                        if (_tags_handed_over.WaitOne(TimeSpan.FromMinutes(1)))
                        {
                            List<DB.TagConfig> tags;
                            // Only the list reference is taken under _sync; the database write
                            // then happens outside the lock.
                            lock (_sync)
                                tags = _imported_tags;
                            DB.TagConfig.UpdateTagsDb(tags, true);
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Warn(e, "Tag import failed");
                }

                // Placed after the try block, so the cache is refreshed even when the instance
                // update or the import threw.
                RefreshTagsCache();
            });
        }

        void RefreshTagsCache()
        {
            try
            {
                var cf = Static<AppConfig>.V();
                var tags = Static<LocalDispatcher>.V().Dispatch(cf.GetTagDbConfig(),
                    dbc => dbc.QueryEx(p => p.Select<DB.TagConfig>().ReadAny()));
                // _old_sha is updated only after a successful write, so a failed write is tried
                // again on the next refresh even if the tags are unchanged.
                var sha = HashTagCollection(tags);
                if (sha == _old_sha)
                    return;

                WriteTagsCache(tags);
                _old_sha = sha;
            }
            catch (Exception e)
            {
                log.Warn(e, "Tag cache not refreshed");
            }
        }

        void MaybeReconnect(object state)
        {
            log.Trace(LF.Func);

            foreach (var monitor in GetMonitors().Where(m => !m.Connected))
                monitor.Connect();

            // With 15 s ticks, 240 ticks is one hour: the import is queued on the 240th, 480th and
            // later calls, and the counter advances even when every monitor is connected.
            if (++_reconnect_ticks % IMPORT_EVERY_TICKS == 0)
                ImportOrUpdateTags();
        }

        void HandleSearch(ServerMonitor m, double from, double to, string config, IntPtr response)
        {
            log.Trace(LF.Func);

            // A null config is read as an empty JSON object.
            var sc = new SearchConfig(config ?? "{}");
            // All plates with from <= Time <= to are read; the other filters then run in memory.
            var plates = Static<LocalDispatcher>.V().Dispatch(Static<AppConfig>.V().GetDbConfig(),
                dbc => dbc.QueryEx(p => p.Select<DB.Plate>().Where(x => x.Time >= from).And(x => x.Time <= to).ReadAny()));

            // Requested plates are normalized before being compared against each stored plate's
            // NormText.
            var norm_plates = sc.Plate.Select(ServerMonitor.NormalizePlate).ToList();
            // Only plates with RefSerial 0 are sent, and an empty filter list matches everything.
            // The tag filter matches when any requested tag equals one of the plate's trimmed,
            // comma-separated tags: TagsString "vip, staff" matches Tag ["staff"].
            foreach (var plate in plates.Where(x => x.RefSerial == 0
                         && (norm_plates.Count == 0 || norm_plates.Contains(x.NormText))
                         && (sc.Camera.Length == 0 || sc.Camera.Contains(x.ChannelId))
                         && (sc.Tag.Length == 0 || sc.Tag.Any(t => (x.TagsString ?? "").Split(',').Select(s => s.Trim()).Contains(t)))))
            {
                m.PushSearchResult(response, plate.ChannelId, JsonConvert.SerializeObject(plate));
            }
        }

        /// <summary>
        /// Returns the JPEG path, also stored in plate.Thumbnail, or an empty string when no folder
        /// exists for the plate's time or the frame is empty or too short.
        /// </summary>
        string SaveFrame(IntPtr engine, DB.InteropPlate plate)
        {
            var folder = _tree.GenerateFramePath(plate.DateTime);
            if (folder == null)
                return "";

            int w = (int)plate.FrameWidth, h = (int)plate.FrameHeight;
            var frame = ServerMonitor.GetFrame(engine, plate.Frame);
            // I420 needs w*h*3/2 bytes: a 640x480 frame needs 460800, and anything shorter is
            // rejected before conversion.
            if (w == 0 || h == 0 || frame.Length < w * h * 3 / 2)
                return "";

            // RGB rows from the engine into the bitmap's BGR rows
            var rgb = ServerMonitor.Yuv2Rgb(frame, (ulong)w, (ulong)h);
            // Swaps bytes 0 and 2 of each pixel in place, so (10,20,30) becomes (30,20,10).
            for (int i = 0; i < rgb.Length; i += 3)
            {
                var r = rgb[i];
                rgb[i] = rgb[i + 2];
                rgb[i + 2] = r;
            }

            var path = Path.Combine(folder, $"{plate.PlateGroupUid}.jpg");
            using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            {
                var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bmp.PixelFormat);
                // Rows are copied one at a time because Stride can exceed w*3 through padding to 4
                // bytes: w=5 gives 15 data bytes in a 16-byte row.
                for (int y = 0; y < h; y++)
                    Marshal.Copy(rgb, y * w * 3, data.Scan0 + y * data.Stride, w * 3);
                bmp.UnlockBits(data);
                bmp.Save(path, ImageFormat.Jpeg);
            }
            return plate.Thumbnail = path;
        }

        string JoinAndAddTags(IEnumerable<string> tags)
        {
            // Duplicates are dropped, so a, b, a gives two entries.
            return string.Join(", ", tags.Distinct());
        }
    }
}
