/*
 * Defines the command codes of the device protocol as an int enum, plus a small Error enum. Most
 * requests are followed by their reply at the next value, as GetNTCQuantity 0x11 is answered by
 * ReturnNTCQuantity 0x12.
 */
namespace LogReader.Data {
  internal static class GeneralProtocolData {
    public enum Code : int {
      Unknow = 0x00,

      InitialSystem = 0x04,
      ResponeIntial = 0x05,

      /// <summary>
      /// GetAllDescription has no reply code next to it. Some values are left unassigned, such as
      /// 0x1D–0x1E and 0x50–0x51.
      /// </summary>
      GetAllDescription = 0x10,

      GetNTCQuantity = 0x11,
      ReturnNTCQuantity = 0x12,

      GetPWMQuantity = 0x13,
      ReturnPWMQuantity = 0x14,

      GetGoalTemperatureQuantity = 0x15,
      ReturnGoalTemperatureQuantity = 0x16,

      GetOverHeatQuantity = 0x17,
      ReturnOverHeatQuantity = 0x18,

      GetSerialNumber = 0x19,
      ReturnSerialNumber = 0x1A,

      GetPIDQuantity = 0x1B,
      ReturnPIDQuantity = 0x1C,

      GetDeviceName = 0x1F,
      ReturnDeviceName = 0x20,

      ResetPassword = 0x21,
      ResponeResetPassword = 0x22,

      GetNTCsValue = 0x31,
      ReturnNTCsValue = 0x32,

      GetPWMsValue = 0x33,
      ReturnPWMsValue = 0x34,

      GetGoalTemperaturesValue = 0x35,
      ReturnGoalTemperaturesValue = 0x36,

      GetOverHeatsValue = 0x37,
      ReturnOverHeatsValue = 0x38,

      GetPIDsValue = 0x39,
      ReturnPIDsValue = 0x3A,

      SetGoalTemperaturesValue = 0x3B,
      RespondGoalTemperaturesSet = 0x3C,

      SetOverheatsValue = 0x3D,
      RespondOverHeatsSet = 0x3E,

      SetPIDsValue = 0x3F,
      RespondPIDsSet = 0x40,

      /// <summary>
      /// Log information uses three codes: the request, the returned data, and a further reply at
      /// 0x43.
      /// </summary>
      ReadLogInformation = 0x41,
      ReturnLogInformation = 0x42,
      RespondLogInformationReturn = 0x43,

      GetPWMsRange = 0x44,
      ReturnPWMsRange = 0x45,

      SetPWMsRange = 0x46,
      RespondPWMsRange = 0x47,

      GetSimpleStateChange = 0x48,
      ReturnSimpleStateChange = 0x49,

      GetBatteryPowerValue = 0x4A,
      ReturnBatteryPowerValue = 0x4B,

      SetBLEState = 0x4C,
      ReturnBLEState = 0x4D,

      SetDataTransfer = 0x4E,
      ReturnDataTransfer = 0x4F,

      GetLogTimeRange = 0x52,
      ReturnLogTimeRange = 0x53,

      /// <summary>
      /// The six consecutive codes 0x54–0x59 form three request/reply pairs: SetTimeRangeForLogData
      /// with ReturnLogDataSize, GetNextLogData with ReturnLogData, and SetEndLogDataRead with
      /// ResponeELDG.
      /// </summary>
      SetTimeRangeForLogData = 0x54,
      ReturnLogDataSize = 0x55,
      GetNextLogData = 0x56,
      ReturnLogData = 0x57,
      SetEndLogDataRead = 0x58,
      ResponeELDG = 0x59,

      GetVersion = 0x5C,
      ReturnVersion = 0x5D,

      DeleteLogData = 0x62,
      ResponeDeleteLogData = 0x63,
    }

    public enum Error : int {
      Ok = 0x01,
      VersionInconsistency = 0x01,
    }
  }
}
