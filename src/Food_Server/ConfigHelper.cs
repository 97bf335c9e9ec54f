using System;
using System.Collections.Generic;
using System.IO;

namespace Food_Server
{
    /// <summary>
    /// 실행 폴더의 config.ini 읽기/쓰기 ([섹션] 키=값)
    /// </summary>
    public static class ConfigHelper
    {
        private static string IniFilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini"); }
        }

        /// <summary>config.ini가 없으면 기본값으로 생성</summary>
        public static void EnsureConfigExists()
        {
            if (File.Exists(IniFilePath)) return;

            File.WriteAllLines(IniFilePath, new string[] {
                "[SERIAL]",
                "PortName=COM1",
                "BaudRate=9600",
                "ReaderType=DEFAULT",
                "",
                "[NETWORK]",
                "TargetIP=168.126.63.1",
                "",
                "[MEAL_READER]",
                "Enabled=false",
                "아침=",
                "점심=",
                "저녁=",
                "추가="
            });
        }

        public static string ReadValue(string section, string key, string defaultValue)
        {
            if (!File.Exists(IniFilePath)) return defaultValue;

            string current = null;
            foreach (string raw in File.ReadAllLines(IniFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    if (string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(eq + 1).Trim();
                    }
                }
            }
            return defaultValue;
        }

        /// <summary>한 항목만 바꾸고 나머지 항목은 그대로 둔다</summary>
        public static void WriteValue(string section, string key, string value)
        {
            List<string> lines = File.Exists(IniFilePath) ? new List<string>(File.ReadAllLines(IniFilePath)) : new List<string>();
            string current = null;
            int sectionEnd = -1;

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = key + "=" + value;
                        File.WriteAllLines(IniFilePath, lines);
                        return;
                    }
                }
                if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.Length > 0)
                {
                    sectionEnd = i;
                }
            }

            if (sectionEnd < 0)
            {
                lines.Add("[" + section + "]");
                sectionEnd = lines.Count - 1;
            }
            lines.Insert(sectionEnd + 1, key + "=" + value);
            File.WriteAllLines(IniFilePath, lines);
        }

        public static string GetPortName()
        {
            return ReadValue("SERIAL", "PortName", "COM1");
        }

        public static int GetBaudRate()
        {
            int baudRate;
            return int.TryParse(ReadValue("SERIAL", "BaudRate", "9600"), out baudRate) ? baudRate : 9600;
        }

        /// <summary>DEFAULT : 카드번호 그대로, HEX : 16진수를 10자리 카드번호로 변환</summary>
        public static string GetReaderType()
        {
            return ReadValue("SERIAL", "ReaderType", "DEFAULT");
        }

        /// <summary>식수타입별 리더기 모드 ([MEAL_READER] Enabled)</summary>
        public static bool IsMealReaderMode()
        {
            string value = ReadValue("MEAL_READER", "Enabled", "false");
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
