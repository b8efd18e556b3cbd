using System;
using System.Net;

namespace LibraryIP
{
    /// <summary>
    /// IP 형식 검증 공용 라이브러리.
    /// </summary>
    public static class LibraryIP
    {
        /// <summary>
        /// 문자열이 유효한 IPv4 주소인지 검사합니다.
        /// </summary>
        /// <param name="input">검사할 문자열</param>
        /// <returns>유효한 IPv4 형식이면 true, 아니면 false</returns>
        public static bool IsValidIPv4(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return false;

            // Trimmed so values pasted with surrounding spaces still parse.
            input = input.Trim();

            IPAddress ip;
            if (!IPAddress.TryParse(input, out ip))
                return false;

            return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && input.Split('.').Length == 4;
        }
    }
}
