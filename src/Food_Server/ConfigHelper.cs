/*
 * Reads and writes config.ini in the application's base directory, using "[section]" header lines
 * and "key=value" lines. There is no caching: every read and every write opens the whole file
 * again, so a value changed on disk is seen on the next call. ReadValue and WriteValue both rely
 * on FindKey, which scans the lines once to find the key and the last non-blank line of its
 * section. WriteValue uses that position to insert a missing key inside its own section. The typed
 * getters fall back to the same defaults that EnsureConfigExists writes.
 */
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
        /// <summary>
        /// The path is built from the base directory, not the current directory, so changing the
        /// working directory does not move the file.
        /// </summary>
        private static string IniFilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini"); }
        }

        /// <summary>config.ini가 없으면 기본값으로 생성</summary>
        public static void EnsureConfigExists()
        {
            // An existing file is never rewritten, even if keys are missing from it; missing keys
            // are covered by the defaults passed to ReadValue.
            if (File.Exists(IniFilePath)) return;

            // The per-meal keys are written with empty values, which MealReaderManager.Open
            // reports as a port that is not set.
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
            // A missing file gives the default and does not throw.
            if (!File.Exists(IniFilePath)) return defaultValue;

            string[] lines = File.ReadAllLines(IniFilePath);
            int sectionEnd;
            int index = FindKey(lines, section, key, out sectionEnd);
            // The default is used only when the key line is absent. An empty value such as "아침="
            // returns "", and everything after the first '=' is kept, so "PortName = COM3 " gives
            // "COM3".
            return index < 0 ? defaultValue : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        /// <summary>한 항목만 바꾸고 나머지 항목은 그대로 둔다</summary>
        public static void WriteValue(string section, string key, string value)
        {
            // With no file, the list starts empty, so the first write creates a file that holds
            // only this section and key.
            List<string> lines = File.Exists(IniFilePath) ? new List<string>(File.ReadAllLines(IniFilePath)) : new List<string>();
            int sectionEnd;
            int index = FindKey(lines, section, key, out sectionEnd);

            if (index >= 0)
            {
                // Only the first matching line is replaced, and it is written back in the caller's
                // casing with no spaces around '='.
                lines[index] = key + "=" + value;
            }
            else
            {
                // If the section is absent, its header is appended at the end of the file and the
                // key goes right below it.
                if (sectionEnd < 0)
                {
                    lines.Add("[" + section + "]");
                    sectionEnd = lines.Count - 1;
                }
                // The key is inserted right after the section's last non-blank line, so the blank
                // separator line stays before the next header. Example: with the defaults, a new
                // SERIAL key lands after "ReaderType=DEFAULT".
                lines.Insert(sectionEnd + 1, key + "=" + value);
            }
            File.WriteAllLines(IniFilePath, lines);
        }

        /// <summary>
        /// [section]의 key 줄 번호 (없으면 -1). sectionEnd : 그 섹션의 마지막 빈 줄 아닌 줄 (섹션이 없으면 -1)
        /// </summary>
        private static int FindKey(IList<string> lines, string section, string key, out int sectionEnd)
        {
            // current stays null until the first header, so lines before any header never match a
            // section.
            string current = null;
            sectionEnd = -1;

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Header names are trimmed, and sections match ignoring case, so "[ serial ]"
                    // is the same as SERIAL.
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase))
                {
                    int eq = line.IndexOf('=');
                    // eq > 0 skips lines that have no '=' or that start with '=', so they are
                    // never taken as keys.
                    if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
                // This also runs for the header line itself, so an empty section ends at its
                // header. If a section appears twice, both copies are searched and sectionEnd ends
                // in the last one. The value is complete only when the key is not found, which is
                // the only case where WriteValue uses it.
                if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.Length > 0)
                {
                    sectionEnd = i;
                }
            }
            return -1;
        }

        public static string GetPortName()
        {
            return ReadValue("SERIAL", "PortName", "COM1");
        }

        public static int GetBaudRate()
        {
            int baudRate;
            // A value that is not a number falls back to 9600, just as a missing key does.
            return int.TryParse(ReadValue("SERIAL", "BaudRate", "9600"), out baudRate) ? baudRate : 9600;
        }

        /// <summary>DEFAULT : 카드번호 그대로, HEX : 16진수를 10자리 카드번호로 변환</summary>
        public static string GetReaderType()
        {
            // The stored casing is returned unchanged; FormSettings upper-cases it only when it
            // fills its combo box.
            return ReadValue("SERIAL", "ReaderType", "DEFAULT");
        }

        /// <summary>식수타입별 리더기 모드 ([MEAL_READER] Enabled)</summary>
        public static bool IsMealReaderMode()
        {
            string value = ReadValue("MEAL_READER", "Enabled", "false");
            // Only "1" or "true" in any casing turns the mode on; anything else, such as "yes",
            // means off.
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
