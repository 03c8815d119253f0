/*
 * Reports extraction results and errors to GA4 through a Ga4Tracker. TrackStat turns an
 * LiExtractStat into several tag events. It sends an error event for each stream stat that has an
 * error name and a page view for the last FAT file name when there is one. It then sends one
 * extract_stat summary, with sizes rounded to megabytes and percentages bucketed into coarse
 * strings. Exceptions raised while that summary is built or sent are reported as an error event
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using Ga4.Ga4Tracking;

using Meltalor.Extractor.Stat;

using Microsoft.Extensions.Logging;

namespace Meltalor.Extractor;

public class ExtractResultTracker
{
    /// <summary>
    /// Created with an initial count of one; nothing in this class signals or waits on it.
    /// </summary>
    public CountdownEvent PendingEvent { get; private set; }

    public Ga4Tracker Ga4Tracker { set; get; }

    public ExtractResultTracker(Ga4Tracker ga4Tracker)
    {
        PendingEvent = new CountdownEvent(1);
        Ga4Tracker = ga4Tracker;
    }

    public Task TrackError(string action, string msg)
    {
        return Ga4Tracker.TrackErrorByTag(action, msg);
    }

    /// <summary>
    /// page_location defaults to "action/" plus the event name, so TrackAction("open") sends
    /// "action/open"; page_title is added only when a title is given.
    /// </summary>
    public Task TrackAction(string eventName, string pageTitle = null, string pageLocation = null)
    {
        var tagEvent = new Ga4TagEvent()
        {
            EventName = eventName,
            Properties = new Dictionary<string, object>
            {
                { Ga4TagProperties.PageLocation,  pageLocation ?? "action/" + eventName }
            }
        };

        if (pageTitle != null)
            tagEvent.Properties.Add(Ga4TagProperties.PageTitle, pageTitle);

        return Ga4Tracker.Track(tagEvent, null);
    }

    /// <summary>
    /// Rounds a non-negative value to a 1-2-5 step of its leading power of ten. The digit count
    /// gives digitNum, and the ratio to it picks 1, 2, 5 or 10 times that. Example: 340 has three
    /// digits, so digitNum is 100 and the ratio is 3.4, giving 500. 160 gives 200, and 0 gives 0.
    /// </summary>
    long round_Currency(long value)
    {
        int digit = value.ToString(CultureInfo.InvariantCulture).Length - 1;
        long digitNum = (long)Math.Pow(10, digit);
        float valueDigit = (float)value / digitNum;

        if (valueDigit == 0)
            return 0;

        if (valueDigit < 1.5)
            return digitNum;

        if (valueDigit < 2.5)
            return 2 * digitNum;

        if (valueDigit < 7.5)
            return 5 * digitNum;

        return 10 * digitNum;
    }

    /// <summary>
    /// Buckets a percentage from the top down. The integer part 100 gives 100; 98 and above gives
    /// 99; 95 and above gives 95. Above 10 it rounds to the nearest ten with banker's rounding, so
    /// 47.3 gives 50 and 45 gives 40.
    /// </summary>
    float round_Percent(float value, bool includeDecimal = false)
    {
        if (value == 0)
            return 0;

        if ((int)value == 100)
            return 100;

        if (value >= 98)
            return 99;

        if (value >= 95)
            return 95;

        if (value > 10)
            return (int)Math.Round(value / 10) * 10;

        // Only the whole part is rounded here: 3.7 becomes 3, which round_Currency lifts to 5.
        if (value > 1)
            return round_Currency((long)value);

        // Scales by 100 so round_Currency can work on an integer: 0.37 becomes 37, then 50, and
        // 0.5 is returned.
        if (value >= 0.01f && includeDecimal)
            return round_Currency((long)(value * 100)) / 100f;

        if (value >= 0.001f && includeDecimal)
            return 0.001f;

        if (value > 0 && includeDecimal)
            return 0.0001f;

        // Without includeDecimal, every value at or below 1 other than exactly 0 reports as 1.
        return 1;
    }

    /// <summary>
    /// Converts bytes to whole decimal megabytes, rounding to nearest: 2,600,000 bytes gives 3.
    /// </summary>
    long GetTrackUsageMb(long size)
    {
        return (int)Math.Round(size / 1000000.0);
    }

    /// <summary>
    /// Formats with the invariant culture and a trailing " %", so 0.37 with decimals gives "0.5 %".
    /// The argument must be non-null because .Value is read directly.
    /// </summary>
    string GetTrackUsagePercent(float? percent, bool includeDecimal = false)
    {
        return round_Percent(percent.Value, includeDecimal).ToString(CultureInfo.InvariantCulture) + " %";
    }

    /// <summary>
    /// Exceptions from the helper are reported under the action "trackStat" instead of reaching the
    /// caller. An exception from that error report itself still propagates.
    /// </summary>
    public async Task TrackStat(LiExtractStat stat)
    {
        try
        {
            await TrackStatHelper(stat);
        }
        catch (Exception ex)
        {
            await TrackError("trackStat", ex.ToString());
        }
    }

    async Task TrackStatHelper(LiExtractStat stat)
    {
        // Ends up holding the modifiedTime of the last stream stat in the list.
        DateTime? lastRecordTime = null;
        var tagEvent = new Ga4TagEvent
        {
            EventName = "extract_stat"
        };

        // Stream errors are sent one at a time before any summary, even when there is no new data.
        foreach (var tsStat in stat.newTsStreamStats)
        {
            if (!string.IsNullOrEmpty(tsStat.errorName))
            {
                await TrackError("cmd:" + tsStat.errorName, tsStat.errorMessage);
            }

            lastRecordTime = tsStat.modifiedTime;
        }

        // Without new data, only a bare extract_stat event flagged noNewTs is sent, with no sizes
        // or percentages.
        if (!stat.isNew)
        {
            tagEvent.Properties.Add("noNewTs", true);
            await Ga4Tracker.Track(tagEvent, null);
            return;
        }

        if (!string.IsNullOrEmpty(stat.LastFatFileName))
        {
            await Ga4Tracker.Track(new Ga4TagEvent
            {
                EventName = Ga4TagEvents.PageView,
                Properties = new Dictionary<string, object>
                {
                    { Ga4TagProperties.PageLocation, "extract/fat" },
                    { Ga4TagProperties.PageTitle, "package_" + stat.LastFatFileName }
                }
            }, null);
        }

        tagEvent.Properties.Add("newTsFilesSize", GetTrackUsageMb(stat.newTsFilesSize));
        tagEvent.Properties.Add("newTsFileCount", stat.newTsFileCount);
        tagEvent.Properties.Add("tsFormat", stat.isM2TS ? "M2TS" : "TS");
        // Sends the local hour of the last stream's modified time followed by the local standard
        // time zone name.
        if (lastRecordTime != null)
            tagEvent.Properties.Add("recordTimeLocal", lastRecordTime.Value.ToLocalTime().Hour.ToString(CultureInfo.CurrentCulture) + " " + TimeZoneInfo.Local.StandardName);

        // Packet percentages are sent only when packets were counted, and each null one is left
        // out, so GetTrackUsagePercent is never passed a null value.
        if (stat.totalPacketCount > 0)
        {
            if (stat.packetRestoredCountPercent != null)
                tagEvent.Properties.Add("packetRestoredCountPercent", GetTrackUsagePercent(stat.packetRestoredCountPercent, true));

            if (stat.packetLossCountPercent != null)
                tagEvent.Properties.Add("packetLostCountPercent", GetTrackUsagePercent(stat.packetLossCountPercent, true));

            if (stat.packetMissedCountPercent != null)
                tagEvent.Properties.Add("packetMissedCountPercent", GetTrackUsagePercent(stat.packetMissedCountPercent, true));

            if (stat.packetRestoreFailedPercent != null)
                tagEvent.Properties.Add("packetRestoreFailedPercent", GetTrackUsagePercent(stat.packetRestoreFailedPercent, true));

        }
        else
        {
            tagEvent.Properties.Add("noPacket", true);
        }

        tagEvent.Properties.Add("tsPacketSyncLossCount", stat.tsPacketSyncLossCount);

        if (stat.tsTotalPacketCount > 0)
        {
            // This percentage is sent raw, not bucketed.
            tagEvent.Properties.Add("tsPacketTEICountPercent", stat.tsPacketTEICountPercent);
        }

        // Completed and uncompleted figures need both a positive stream count and a positive total
        // size. Their percentages are bucketed without decimals.
        if (stat.totalStreamCount > 0 && stat.totalStreamsSize > 0)
        {
            tagEvent.Properties.Add("totalCompletedFilesSize", GetTrackUsageMb(stat.totalCompletedStreamsSize));
            tagEvent.Properties.Add("totalCompletedFileCount", stat.totalCompletedStreamCount);

            tagEvent.Properties.Add("newCompletedFilesSizePercent", GetTrackUsagePercent(stat.newCompletedStreamsSizePercent));
            tagEvent.Properties.Add("newCompletedFileCountPercent", GetTrackUsagePercent(stat.newCompletedStreamCountPercent));

            tagEvent.Properties.Add("uncompletedFilesSizePercent", GetTrackUsagePercent(stat.uncompletedStreamsSizePercent));
            tagEvent.Properties.Add("uncompletedFileCountPercent", GetTrackUsagePercent(stat.uncompletedStreamCountPercent));
        }

        await Ga4Tracker.Track(tagEvent, null);
    }
}
