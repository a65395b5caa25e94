/*
 * Declares the message classes, all derived from the empty MessageR, and the plain data classes
 * that travel inside them or on their own (OptionMotionDetectionTimer, Thumb, ZoomInfo). They hold
 * fields only and have no behaviour.
 */
using System;
using System.Collections.Generic;

namespace valrevan.WebCam
{
    /// <summary>
    /// Base of every message that SignalRService queues and sends; the type decides the hub call.
    /// The messages travel as Newtonsoft JSON of their public fields.
    /// </summary>
    public class MessageR
    {
    }

    /// <summary>
    /// Each product flag is paired with a string field for its order id. The seven day flags and
    /// the timer list sit beside timerOn. The list starts empty rather than null on a newly
    /// constructed instance, so it can be iterated without a check.
    /// </summary>
    public class GlobalOptions : MessageR
    {
        public bool timerOn;
        public bool dayMo, dayTu, dayWe, dayTh, dayFr, daySa, daySu;
        public List<OptionMotionDetectionTimer> motionDetectionTimers = new List<OptionMotionDetectionTimer>();
        public bool productBabyphonePurchased;
        public string productBabyphonePurchasedOrderId;
        public bool productFullPurchased;
        public string productFullPurchasedOrderId;
        public bool productLiveCamPurchased;
        public string productLiveCamPurchasedOrderId;
        public bool productResolutionPurchased;
        public string productResolutionPurchasedOrderId;
        public bool productTimerPurchased;
        public string productTimerPurchasedOrderId;
        public DateTime dateTimeProductPurchased;
        public ZoomResetEnum zoomReset;
    }

    public class OptionMotionDetectionTimer
    {
        /// <summary>
        /// One entry is a pair of TimeSpan values, such as 08:00 to 17:30.
        /// </summary>
        public TimeSpan start;
        public TimeSpan stop;
    }

    public class CamMessage : MessageR
    {
        public string videoFileName;
        public string name;
        public string deviceName;
        public string notificationTitle;
        public string notificationMsg;
        public DateTime dateTime;
        public byte[] thumbnailArray;
    }

    public class SendShRequest : MessageR
    {
        public string destDeviceName;
    }

    /// <summary>
    /// It has no fields, so this message is told apart only by its type.
    /// </summary>
    public class TurnPasswordRequest : MessageR
    {
    }

    public class JoinGroup : MessageR
    {
        public DeviceInfo deviceInfo;
    }

    public class DeviceInfoRequest : MessageR
    {
        public string deviceName;
    }

    public class Thumb
    {
        public string deviceName;
        public byte[] jpgBuffer;
    }

    public class ZoomInfo
    {
        public float zoomPercent;
        public float transX;
        public float transY;
    }
}
