/*
 * Turns one extraction's statistics into batches of analytics events and passes them to a
 * GoogleAnalytics sender. trackStat walks the stat object and builds TrackData records through the
 * getTrack* helpers. Those helpers bucket sizes, counts and percentages into coarse labels while
 * keeping the exact figure in value. Every send goes through trackActions, which raises
 * pendingEvent's count while the send is in flight. The public methods that return void start a
 * send and do not wait for it.
 */
using Meltalor.Common;
using Meltalor.Extractor.Stat;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Meltalor.Extractor
{
    public class GoogleAnalyticsTracker
    {
        /// <summary>
        /// Category for the usage figures. getTrackUsage and the two-argument getTrackAction
        /// overload put their events under "General" instead.
        /// </summary>
        const string statCategoryName = "Usage";

        /// <summary>
        /// Counts sends that are still in flight, plus the one count it starts with.
        /// </summary>
        public CountdownEvent pendingEvent { get; private set; }
        public GoogleAnalytics googleAnalytics { get; set; }

        public GoogleAnalyticsTracker(GoogleAnalytics googleAnalytics)
        {
            // Starting at one keeps the count above zero between sends, so AddCount never finds it
            // at zero, where CountdownEvent would throw.
            this.pendingEvent = new CountdownEvent(1);
            this.googleAnalytics = googleAnalytics;
        }

        public void trackError(string action, string msg)
        {
            // With three strings this binds to the category overload, so the event goes under
            // category "Error" with msg as its label; the returned task is dropped.
            trackAction("Error", action, msg);
        }

        public void trackAction(string action, string label = null)
        {
            trackAction("General", action, label);
        }
        /// <summary>
        /// Builds the record only, under category "General"; nothing is sent.
        /// </summary>
        public GoogleAnalytics.TrackData getTrackAction(string action, string? label = null)
        {
            return getTrackAction("General", action, label);
        }
        public GoogleAnalytics.TrackData getTrackAction(string category, string action, string? label, int? value = null)
        {
            return new GoogleAnalytics.TrackData()
            {
                type = "event",
                category = category,
                action = action,
                label = label,
                value = value
            };
        }

        public Task<bool> trackAction(string category, string action, string? label, int? value = null)
        {
            return trackActions(new[] { getTrackAction(category, action, label, value) });
        }

        /// <summary>
        /// Sends the whole array as one call to googleAnalytics.track and returns what that call
        /// reports.
        /// </summary>
        public async Task<bool> trackActions(GoogleAnalytics.TrackData[] tracks)
        {
            // The count is raised before the await and lowered after it, so the count stays up for
            // as long as the send runs.
            pendingEvent.AddCount();
            bool result = await googleAnalytics.track(tracks);
            pendingEvent.Signal();
            return result;
        }

        /// <summary>
        /// Snaps a value to 1, 2, 5 or 10 times its leading power of ten: 340 has three digits, so
        /// minValue is 100 and quotient 3.4, giving 500; 1800 gives 2000; 9000 gives 10000.
        /// </summary>
        long round_Currency(long value)
        {
            // The digit count comes from the invariant decimal string, so for 7 minValue is 1 and
            // the result follows the same 1/2/5/10 steps.
            int numberOfDigit = value.ToString(CultureInfo.InvariantCulture).Length - 1;
            long minValue = (long)(1.0 * Math.Pow(10, numberOfDigit));
            float quotient = (1F * value) / minValue;
            // Only an input of 0 reaches this, and it returns 0.
            if (quotient == 0)
                return 0;
            if (quotient < 1.5) return minValue;
            if (quotient < 2.5) return 2 * minValue;
            if (quotient < 7.5) return 5 * minValue;
            return 10 * minValue;
        }

        /// <summary>
        /// Maps a percentage onto coarse buckets: 97 gives 95, 99.5 gives 99, and 43 gives 40.
        /// </summary>
        float round_Percent(float value, bool includeDecimal = false)
        {
            if (value == 0) return 0;
            if (value == 100) return 100;
            if (value >= 98) return 99;
            if (value >= 95) return 95;
            // Math.Round rounds halves to even here, so 25 gives 20 and 35 gives 40.
            if (value > 10) return (int)Math.Round(value / 10) * 10;
            // The value is truncated and then snapped: 3.2 becomes 3 and then 5, while exactly 10
            // stays 10.
            if (value > 1) return (float)round_Currency((int)value);
            // Scales by 100 before snapping and divides back afterwards: 0.37 becomes 37, then 50,
            // then 0.5.
            if (value >= 0.01 && includeDecimal) return (float)round_Currency((int)(value * 100)) / 100;
            if (value >= 0.001 && includeDecimal) return 0.001F;
            if (value > 0 && includeDecimal) return 0.0001F;
            // Without includeDecimal, any value between 0 and 1 reports as 1.
            return 1;
        }



        /// <summary>
        /// The event falls under "General", not statCategoryName.
        /// </summary>
        public GoogleAnalytics.TrackData getTrackUsage(string action, string label = null)
        {
            return getTrackAction(action, label);
        }
        GoogleAnalytics.TrackData getTrackUsageMB(string statField, long size)
        {
            // Uses decimal megabytes: 3,400,000 bytes rounds to 3, giving the label "5 MB" with
            // value 3.
            int sizeMB = (int)Math.Round(size / 1E6);
            return getTrackAction(statCategoryName, statField, round_Currency(sizeMB).ToString(CultureInfo.InvariantCulture) + " MB", sizeMB);
        }
        GoogleAnalytics.TrackData getTrackUsageCount(string statField, long count)
        {
            return getTrackUsageCount(statCategoryName, statField, count);
        }
        GoogleAnalytics.TrackData getTrackUsageCount(string category, string statField, long count)
        {
            // The label holds the bucketed count, while value keeps the count cast to int.
            return getTrackAction(category, statField, round_Currency(count).ToString(CultureInfo.InvariantCulture), (int)count);
        }

        public void trackUsageCount(string category, string statField, long count)
        {
            // The send is started and not awaited.
            trackActions(new[] { getTrackUsageCount(category, statField, count) });
        }

        GoogleAnalytics.TrackData getTrackUsagePercent(string statField, float? percent, bool includeDecimal = false)
        {
            // Calls percent.Value, so a null percent throws; when reached from trackStat, that
            // exception is reported through trackError.
            return getTrackAction(statCategoryName, statField, round_Percent(percent.Value, includeDecimal).ToString(CultureInfo.InvariantCulture) + " %");
        }

        /// <summary>
        /// Any exception from building the batch is reported as an "Error" event instead of
        /// reaching the caller.
        /// </summary>
        public void trackStat(LiExtractStat stat)
        {
            try
            {
                trackStatHelper(stat);
            }
            catch (Exception e)
            {
                trackError("trackStat", e.ToString());
            }
        }

        void trackStatHelper(LiExtractStat stat)
        {
            DateTime? packageModifiedTime = null;
            // Each stream error is sent as its own event, separate from the usage batch.
            foreach (var sf in stat.newTsStreamStats)
            {
                if (!string.IsNullOrEmpty(sf.errorName))
                {
                    trackError("cmd:" + sf.errorName, sf.errorMessage);
                }
                // Set on every pass, so after the loop this holds the last stream's modifiedTime.
                packageModifiedTime = sf.modifiedTime;
            }
            List<GoogleAnalytics.TrackData> tracks = new List<GoogleAnalytics.TrackData>();
            tracks.Add(getTrackUsageMB("oldTsFilesSize", stat.oldTsFilesSize));
            tracks.Add(getTrackUsageCount("oldTsFileCount", stat.oldTsFileCount));
            tracks.Add(getTrackUsageCount("oldCorruptedTsFileCount", stat.oldCorruptedTsFileCount));
            tracks.Add(getTrackUsageMB("oldCorruptedTsFilesSize", stat.oldCorruptedTsFilesSize));

            // Without new TS data, only the old-file figures and a "noNewTS" marker are sent.
            if (!stat.isNew)
            {
                tracks.Add(getTrackUsage("noNewTS"));
                trackActions(tracks.ToArray());
            }
            else
            {
                tracks.Add(getTrackUsageMB("newTsFilesSize", stat.newTsFilesSize));
                tracks.Add(getTrackUsageCount("newTsFileCount", stat.newTsFileCount));
                tracks.Add(getTrackUsageMB("newCorruptedTsFilesSize", stat.newCorruptedTsFilesSize));
                tracks.Add(getTrackUsageCount("newCorruptedTsFileCount", stat.newCorruptedTsFileCount));
                // "Yes" only when newFatCount is above 1.
                tracks.Add(getTrackAction(statCategoryName, "packageChanged", (stat.newFatCount > 1) ? "Yes" : "No"));
                tracks.Add(getTrackAction(statCategoryName, "tsFormat", stat.isM2TS ? "M2TS" : "TS"));

                if (packageModifiedTime.HasValue)
                {
                    tracks.Add(getTrackAction(statCategoryName, "recordTimeUTC", packageModifiedTime.Value.ToUniversalTime().Hour.ToString(CultureInfo.InvariantCulture) + " UTC"));
                    // Only the hour is reported; the zone label is always the standard-time name,
                    // even during daylight time.
                    tracks.Add(getTrackAction(statCategoryName, "recordTimeLocal", packageModifiedTime.Value.ToLocalTime().Hour.ToString(CultureInfo.InvariantCulture) + " " + TimeZoneInfo.Local.StandardName));
                }


                // The packet percentages are sent only when packets were counted, and each one
                // only if it is present; otherwise a "noPacket" marker is sent.
                if (stat.totalPacketCount > 0)
                {
                    if (stat.packetRestoredCountPercent != null)
                        tracks.Add(getTrackUsagePercent("packetRestoredCountPercent", stat.packetRestoredCountPercent, true));

                    if (stat.packetLossCountPercent != null)
                        tracks.Add(getTrackUsagePercent("packetLostCountPercent", stat.packetLossCountPercent, true));

                    if (stat.packetMissedCountPercent != null)
                        tracks.Add(getTrackUsagePercent("packetMissedCountPercent", stat.packetMissedCountPercent, true));

                    if (stat.packetRestoreFailedPercent != null)
                        tracks.Add(getTrackUsagePercent("packetRestoreFailedPercent", stat.packetRestoreFailedPercent, true));
                }
                else
                {
                    tracks.Add(getTrackUsage("noPacket"));
                }
                tracks.Add(getTrackUsageMB("totalDataSize", stat.totalDataSize));
                // The new and old data figures are sent only when totalDataSize is non-zero.
                if (stat.totalDataSize != 0)
                {
                    tracks.Add(getTrackUsageMB("newDataSize", stat.newDataSize));
                    tracks.Add(getTrackUsagePercent("newDataSizePercent", stat.newDataSizePercent));
                    tracks.Add(getTrackUsageMB("oldDataSize", stat.oldDataSize));
                    tracks.Add(getTrackUsagePercent("oldDataSizePercent", stat.oldDataSizePercent));
                }
                tracks.Add(getTrackUsageCount("tsPacketSyncLossCount", stat.tsPacketSyncLossCount));

                // The TEI percentage is sent only when TS packets were counted.
                if (stat.tsTotalPacketCount > 0)
                {
                    tracks.Add(getTrackUsagePercent("tsPacketTEICountPercent", stat.tsPacketTEICountPercent, true));
                }
                // The completed-file figures are added only when there are streams with a size; the
                // batch is sent either way.
                if (stat.totalStreamCount > 0 && stat.totalStreamsSize > 0)
                {
                    tracks.Add(getTrackUsageMB("totalCompletedFilesSize", stat.totalCompletedStreamsSize));
                    tracks.Add(getTrackUsagePercent("totalCompletedFilesSizePercent", stat.totalCompletedStreamsSizePercent));
                    tracks.Add(getTrackUsageCount("totalCompletedFileCount", stat.totalCompletedStreamCount));
                    tracks.Add(getTrackUsagePercent("totalCompletedFileCountPercent", stat.totalCompletedStreamCountPercent));
                    tracks.Add(getTrackUsageMB("oldCompletedFilesSize", stat.oldCompletedStreamsSize));
                    tracks.Add(getTrackUsagePercent("oldCompletedFilesSizePercent", stat.oldCompletedStreamsSizePercent));
                    tracks.Add(getTrackUsageCount("oldCompletedFileCount", stat.oldCompletedStreamCount));
                    tracks.Add(getTrackUsagePercent("oldCompletedFileCountPercent", stat.oldCompletedStreamCountPercent));
                    tracks.Add(getTrackUsageMB("newCompletedFilesSize", stat.newCompletedStreamsSize));
                    tracks.Add(getTrackUsagePercent("newCompletedFilesSizePercent", stat.newCompletedStreamsSizePercent));
                    tracks.Add(getTrackUsageCount("newCompletedFileCount", stat.newCompletedStreamCount));
                    tracks.Add(getTrackUsagePercent("newCompletedFileCountPercent", stat.newCompletedStreamCountPercent));
                    tracks.Add(getTrackUsageMB("incompletedFilesSize", stat.incompletedStreamsSize));
                    tracks.Add(getTrackUsagePercent("incompletedFilesSizePercent", stat.incompletedStreamsSizePercent));
                    tracks.Add(getTrackUsageCount("incompletedFileCount", stat.incompletedStreamCount));
                    tracks.Add(getTrackUsagePercent("incompletedFileCountPercent", stat.incompletedStreamCountPercent));
                }
                // All figures for a new package go out in this one send.
                trackActions(tracks.ToArray());
            }
        }
    }
}
