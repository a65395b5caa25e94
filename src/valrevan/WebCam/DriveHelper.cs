/*
 * Turns a file name into a list entry when it names a video or snapshot whose date and device can
 * be parsed from it; other names are skipped. The entry shows the device as its detail and the
 * time as an H:mm title, and it carries the matching thumbnail name.
 */
using System;
using System.Collections.Generic;

namespace valrevan.WebCam {
	public class DriveHelper {
        internal static void AddFileToList(List<VideoListItem> videoListItems, string name) {
            if (DriveService.IsVideoFileName(name) || DriveService.IsSnapshotFileName(name)) {
                DateTime dateTime = new DateTime();
                string deviceName = "";
                if (ServiceFunctions.GetDateTimeAndDeviceNameFromFileName(name, out dateTime, out deviceName)) {
                    string thumbFileName = "";
                    if (DriveService.IsVideoFileName(name)) {
                        thumbFileName = DriveService.GetThumbFileNameFromVideoName(name);
                    } else if (DriveService.IsSnapshotFileName(name)) {
                        thumbFileName = DriveService.GetThumbFileNameFromSnapshotFileName(name);
                    }
                    VideoListItem videoListItem = new VideoListItem { Detail = deviceName, Title = dateTime.ToString("H:mm"), DateTime = dateTime, VideoFileName = name, ThumbFileName = thumbFileName };
                    videoListItems.Add(videoListItem);
                }
            }
        }
    }
}
