using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using valrevan.WebCam;
using Xunit;

namespace TelbenoCam.Tests
{
    public class MessageTests
    {
        [Fact]
        public void MessagesRoundTripThroughTheHubJson()
        {
            var go = JsonConvert.DeserializeObject<GlobalOptions>(JsonConvert.SerializeObject(new GlobalOptions
            {
                timerOn = true, dayMo = true, daySu = true, zoomReset = ZoomResetEnum.On, productTimerPurchased = true, productTimerPurchasedOrderId = "GPA.1",
                motionDetectionTimers = new List<OptionMotionDetectionTimer> { new OptionMotionDetectionTimer { start = new TimeSpan(22, 0, 0), stop = new TimeSpan(6, 30, 0) } }
            }));
            Assert.True(go.timerOn && go.dayMo && go.daySu && !go.dayTu && go.productTimerPurchased);
            Assert.Equal(ZoomResetEnum.On, go.zoomReset);
            Assert.Equal("GPA.1", go.productTimerPurchasedOrderId);
            var timer = Assert.Single(go.motionDetectionTimers);
            Assert.Equal(new TimeSpan(6, 30, 0), timer.stop);

            var time = new DateTime(2024, 5, 6, 7, 8, 9);
            var cm = JsonConvert.DeserializeObject<CamMessage>(JsonConvert.SerializeObject(new CamMessage { videoFileName = "a_video_1.mkv", deviceName = "cam_1", dateTime = time, thumbnailArray = new byte[] { 1, 2, 255 } }));
            Assert.Equal("a_video_1.mkv", cm.videoFileName);
            Assert.Equal(time, cm.dateTime);
            Assert.Equal(new byte[] { 1, 2, 255 }, cm.thumbnailArray);
        }

        [Fact]
        public void EnumsTravelAndAreStoredAsTheirNumbers()
        {
            using (var di = new DeviceInfo { deviceName = "cam_1", rule = Rule.Viewer, drive = DriveEnum.DropBox, nightVision2 = NightVisionEnum.auto,
                motionOrBabyphone = MotionOrBabyphoneEnum.Babyphone, motionDetectionAction = MotionDetectionActionEnum.Snapshot, cameraVersion = CameraVersionEnum.c2 })
            {
                string json = JsonConvert.SerializeObject(new JoinGroup { deviceInfo = di }.deviceInfo);
                Assert.Contains("\"rule\":2", json);
                Assert.Contains("\"drive\":2", json);
                using (var back = JsonConvert.DeserializeObject<DeviceInfo>(json))
                {
                    Assert.Equal(Rule.Viewer, back.rule);
                    Assert.Equal(NightVisionEnum.auto, back.nightVision2);
                    Assert.Equal(MotionOrBabyphoneEnum.Babyphone, back.motionOrBabyphone);
                    Assert.Equal(MotionDetectionActionEnum.Snapshot, back.motionDetectionAction);
                    Assert.Equal(CameraVersionEnum.c2, back.cameraVersion);
                }
            }
            // MainPage stores the drive picker's index + 1; a missing setting (-1) is read as NS.
            Assert.Equal(DriveEnum.Google, (DriveEnum)(0 + 1));
            Assert.Equal(DriveEnum.DropBox, (DriveEnum)(1 + 1));
            Assert.Equal(0, (int)Rule.NS);
        }
    }
}
