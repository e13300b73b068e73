/*
 * Holds application-wide state in static fields shared by every caller. This covers feature
 * switches, the connection mode (USB by default), the current device information, and one BLE and
 * one USB CDC device object. The two device objects are created once, when the class is first
 * used.
 */
using LogReader.DeviceCommunication;

namespace LogReader.Models
{
    /// <summary>
    /// 全局设置数据
    /// </summary>
    internal static class GlobalSettingDataModel
    {
        /// <summary>
        /// 联网模式类型
        /// </summary>
        public enum ConnectModelType
        {
            None,
            USB_Model,                  /// USB串口模式
            BLE_Model,                  /// BLE模式
        }

        ////////内部变量///////////////////
        private static DevInfoModel BaseDeviceInfo = new DevInfoModel("-");
        /// <summary>
        /// Kept separately from DeviceInfo.Name, so setting one does not change the other.
        /// </summary>
        private static string DevNameInside = "-";

        /// <summary>
        /// 是否启用密码重置功能
        /// </summary>
        public static bool IsEnablePasswordResettingFunc = false;

        /// <summary>
        /// 是否启用数据删除功能
        /// </summary>
        public static bool IsEnableRecordDeleteFunc = false;

        /// <summary>
        /// 是否开启进入界面后就弹出记录时间范围设置界面
        /// </summary>
        public static bool RecordTimeSettingFunc = false;

        /// <summary>
        /// 重置功能
        /// </summary>
        public static bool ResettingFunc = false;

        /// <summary>
        /// 当前的连接模式
        /// </summary>
        public static ConnectModelType ConnectModel = ConnectModelType.USB_Model;

        /// <summary>
        /// 当前的设备信息
        /// </summary>
        public static DevInfoModel DeviceInfo
        {
            // Setting DeviceInfo replaces the shared object itself and raises no notification;
            // holders of the old reference keep the old data.
            get { return BaseDeviceInfo; }
            set { BaseDeviceInfo = value; }
        }

        /*******************兼容性代码********************/
        public static string DevName
        {
            get { return DevNameInside; }
            set { DevNameInside = value; }
        }

        /// <summary>
        /// 蓝牙设备
        /// </summary>
        public static readonly TexBLEDevice BaseBLEDevice = new();

        /// <summary>
        /// USB串口
        /// </summary>
        public static readonly TexUSBCDCDevice BaseUSBCDCDevice = new();

        /// <summary>
        /// Device是否开机的状态
        /// </summary>
        public static bool IsDeviceOn = false;


    }
}
