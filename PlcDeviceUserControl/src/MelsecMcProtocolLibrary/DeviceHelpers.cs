/*
 * Maps a Melsec device name to its padded device code and the number base used for its address,
 * and classifies a device name as bit or word. Both methods are plain string lookups and keep no
 * state.
 */
using System;

namespace MelsecMcProtocolLibrary
{
    /// <summary>
    /// 멜섹 특유 디바이스 표기/비트/워드 타입 판정 유틸.
    /// 라이브러리 의존성 없이 사용 가능.
    /// </summary>
    public static class DeviceHelpers
    {
        public const string BIT_DEVICE = "BIT_DEVICE";
        public const string WORD_DEVICE = "WORD_DEVICE";
        public const string IQR_SERIES = "iQ-R";

        /// <summary>
        /// 시리즈에 따른 장치 표기 및 10/16 진수 여부 반환
        /// </summary>
        public static (string StandardDevice, int FromBase) GetAsciiDeviceCode(string plcType, string deviceName)
        {
            // iQ-R device codes are padded to 4 characters and others to 2, using '*'. For
            // example, "D" on another series gives ("D*", 10), and "X" on iQ-R gives ("X***", 16).
            int pad = string.Equals(plcType, IQR_SERIES, StringComparison.OrdinalIgnoreCase) ? 4 : 2;
            Func<string, string> pad12 = s => (s ?? string.Empty).PadRight(pad, '*');

            string dev = deviceName ?? string.Empty;
            if (!string.Equals(plcType, IQR_SERIES, StringComparison.OrdinalIgnoreCase))
            {
                // The short names apply only outside iQ-R. There, STS becomes "SS", so its code is
                // "SS".
                if (deviceName == "STS") dev = "SS";
                else if (deviceName == "STC") dev = "SC";
                else if (deviceName == "STN") dev = "SN";
            }

            // The base is decided from the original deviceName, not the renamed dev.
            bool isHex = deviceName == "X" || deviceName == "Y" || deviceName == "B" || deviceName == "W"
                         || deviceName == "SB" || deviceName == "SW" || deviceName == "DX" || deviceName == "DY" || deviceName == "ZR";

            return (pad12(dev), isHex ? 16 : 10);
        }

        /// <summary>
        /// 디바이스를 비트/워드로 분류
        /// </summary>
        public static string GetDeviceType(string plcType, string deviceName)
        {
            // plcType is not used here. Any name not listed, including null, is classified as
            // WORD_DEVICE.
            switch (deviceName)
            {
                case "SM": case "TS": case "CS": case "TC": case "CC": case "SB": case "DX": case "DY":
                case "STS": case "LTS": case "STC": case "LTC":
                case "B": case "F": case "L": case "M": case "V": case "X": case "Y":
                    return BIT_DEVICE;
                case "TN": case "CN": case "SW": case "ZR": case "SD": case "STN": case "LTN":
                case "D": case "R": case "W":
                    return WORD_DEVICE;
                default:
                    return WORD_DEVICE;
            }
        }
    }
}
