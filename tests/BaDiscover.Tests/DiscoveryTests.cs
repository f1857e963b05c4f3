/*
 * Runs the discovery tool in a sandbox built from files and registry values, then checks its
 * tab-separated report line by line. The report covers platforms found on disk and through the
 * registry, and infobases listed in an ibases.v8i together with the edition each yields. Further
 * checks cover the UTF-16, UTF-8 and view copies written beside the -o path. MakeMachine builds
 * the machine that the tests share, and Ib picks out one infobase row for checks by field index.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace BaDiscover.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// Platforms in $HOME/.local/share/Programs/1cv8 and behind an HKCU value only, an
        /// educational one; bob's ibases.v8i (UTF-8 with BOM, CRLF) lists five bases.
        /// </summary>
        private static void MakeMachine(Sandbox s)
        {
            string progs = ".local/share/Programs/1cv8/";
            foreach (string exe in new[] { "8.3.25.1000/bin/1cv8.exe", "8.3.25.1000/bin/1cv8c.exe", "8.3.20.1/bin/1cv8t.exe" })
                s.Write("users/alice/" + progs + exe, "");
            s.Write("opt/1cv8/8.3.27.1511/bin/1cv8.exe", "");
            // The registry value mixes / and \ separators, and the first expected PLATFORM line
            // keeps that path exactly as written.
            s.Reg(true, @"SOFTWARE\1C\1Cv8", new[] { "InstallDir", "string", s.Root + @"/opt/1cv8\8.3.27.1511\bin" });

            // Two bytes precede AccountingCorp in UTF-16LE, so the name is not present as
            // contiguous ASCII bytes, yet the report must still give КОРП with the marker corp.
            File.WriteAllBytes(s.Write("bases/Corp/1Cv8.1CD", ""),
                new byte[] { 1, 2 }.Concat(Encoding.Unicode.GetBytes("AccountingCorp")).ToArray());
            // The log outweighs a ПРОФ marker in the file.
            s.Write("bases/Log/1Cv8.1CD", "Бухгалтерия предприятия, редакция 3.0");
            s.Write("bases/Log/1Cv8Log/20261201000000.lgp", "{Имя текущей программы: AccountingBase,1}");
            // Mixed carries the markers of two editions, so its row gets no edition and a note
            // about the mixed markers.
            s.Write("bases/Mixed/1Cv8.1CD", "AccountingBase ... Бухгалтерия предприятия, редакция 3.0");

            // Corp's path ends in a backslash that field 4 of its row drops. Srv is a server base
            // and gets no file check, and Gone points at a folder that does not exist.
            string v8i = "[Corp]\r\nConnect=File=\"" + s.Root + "\\bases\\Corp\\\";\r\nID=id-corp\r\n"
                + "[Log]\r\nConnect=File=\"" + s.Root + "\\bases\\Log\";\r\n"
                + "[Mixed]\r\nConnect=File=\"" + s.Root + "\\bases\\Mixed\";\r\n"
                + "[Srv]\r\nConnect=Srvr=\"host\";Ref=\"acc\";\r\n"
                + "[Gone]\r\nConnect=File=\"" + s.Root + "\\bases\\Gone\";\r\n";
            // Only bob has a list, and field 9 of the Corp row names this file as the one the base
            // came from.
            File.WriteAllText(s.Write("users/bob/AppData/Roaming/1C/1CEStart/ibases.v8i", ""), v8i, new UTF8Encoding(true));
        }

        /// <summary>
        /// Splits the report into lines, drops each trailing CR and splits every line at tabs.
        /// Single throws unless exactly one IB row has the name, so a missing or duplicated base
        /// fails here. For Corp the fields run: IB, name, ID, connect string, path, edition,
        /// product, exists or missing, note, list file.
        /// </summary>
        private static string[] Ib(string report, string name)
        {
            return report.Split('\n').Select(l => l.TrimEnd('\r').Split('\t')).Single(f => f[0] == "IB" && f[1] == name);
        }

        [Fact]
        public void Report_ListsPlatformsAndInfobasesWithEditions()
        {
            using (Sandbox s = new Sandbox())
            {
                MakeMachine(s);
                string outPath = Path.Combine(s.Root, "out", "report.txt");
                var r = s.Run("-o", outPath);
                Assert.Equal(0, r.Code);

                string progs = s.Home + "/.local/share/Programs/1cv8/8.3.25.1000/bin/";
                string[] lines = r.Out.Replace("\r\n", "\n").Split('\n');
                // The registry platform comes first, then the two found on disk. Those two show
                // version - even though their folder is named 8.3.25.1000. The expected path
                // relies on s.Home being the users/alice folder that MakeMachine filled.
                Assert.Equal(new[]
                {
                    "PLATFORM\t8.3.27.1511\tx64\tthick\t" + s.Root + "/opt/1cv8\\8.3.27.1511\\bin/1cv8.exe",
                    "PLATFORM\t-\tx64\tthick\t" + progs + "1cv8.exe",
                    "PLATFORM\t-\tx64\tthin\t" + progs + "1cv8c.exe",
                }, lines.Where(l => l.StartsWith("PLATFORM\t")));
                Assert.Contains("PLATFORM_COUNT\t3", lines);
                Assert.Contains("IB_COUNT\t5", lines);

                string v8i = s.Root + "/users/bob/AppData/Roaming/1C/1CEStart/ibases.v8i";
                Assert.Equal(new[] { "IB", "Corp", "id-corp", "File=\"" + s.Root + "\\bases\\Corp\\\";", s.Root + "\\bases\\Corp",
                    "КОРП", "Бухгалтерия предприятия КОРП", "exists", "маркеры:corp", v8i }, Ib(r.Out, "Corp"));
                Assert.Equal(new[] { "Базовая", "exists", "журнал: AccountingBase (подтверждено журналом 1С, не только строки 1CD)" },
                    Ib(r.Out, "Log").Where((f, i) => i == 5 || i == 7 || i == 8));
                string[] mixed = Ib(r.Out, "Mixed");
                Assert.Equal("не определена", mixed[5]);
                Assert.StartsWith("в файле ИБ смешаны маркеры нескольких редакций", mixed[8]);
                Assert.Equal(new[] { "не определена", "missing", "серверная ИБ, файловая проверка недоступна" },
                    Ib(r.Out, "Srv").Where((f, i) => i == 5 || i == 7 || i == 8));
                Assert.Equal(new[] { "missing", "каталог не найден" }, Ib(r.Out, "Gone").Skip(7).Take(2));

                // The -o file is UTF-16LE: the bytes FF FE, then exactly the text printed to
                // stdout.
                byte[] utf16 = File.ReadAllBytes(outPath);
                Assert.Equal(new byte[] { 0xFF, 0xFE }, utf16.Take(2));
                Assert.Equal(r.Out, Encoding.Unicode.GetString(utf16, 2, utf16.Length - 2));
                // The .utf8.txt copy holds the same text as UTF-8 with a byte-order mark.
                Assert.Equal(new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(r.Out)),
                    File.ReadAllBytes(outPath + ".utf8.txt"));
                // Missing bases and the educational platform are left out of the view.
                Assert.Equal("\uFEFF==== PLATFORMS ====\r\n1С:Предприятие 8.3.27.1511, 64-разрядная\r\n"
                    + "1С:Предприятие -, 64-разрядная\r\n==== INFOBASES ====\r\n"
                    + "Corp — КОРП\r\n      " + s.Root + "\\bases\\Corp\r\n"
                    + "Log — Базовая\r\n      " + s.Root + "\\bases\\Log\r\n"
                    + "Mixed — редакция не определена\r\n      " + s.Root + "\\bases\\Mixed\r\n====\r\n",
                    Encoding.Unicode.GetString(File.ReadAllBytes(outPath + ".view.txt")));
            }
        }

        [Fact]
        public void Report_KeepsGoingPastADriveRootAndAnUnreadableFile()
        {
            using (Sandbox s = new Sandbox())
            {
                // A link to itself is listed but can't be opened, like a file a session holds.
                Directory.CreateDirectory(Path.Combine(s.Root, "bases", "Held"));
                File.CreateSymbolicLink(Path.Combine(s.Root, "bases", "Held", "1Cv8.1CD"), "1Cv8.1CD");
                s.Write("users/alice/AppData/Roaming/1C/1CEStart/ibases.v8i", "[Root]\r\nConnect=File=\"C:\\\";\r\n"
                    + "[Held]\r\nConnect=File=\"" + s.Root + "\\bases\\Held\";\r\n");
                var r = s.Run();
                Assert.Equal(0, r.Code);
                // The drive root gets path C:\, no edition, an empty product name, missing and the
                // note диск недоступен, and the run still exits 0 and goes on to list Held.
                Assert.Equal(new[] { "C:\\", "не определена", "", "missing", "диск недоступен" }, Ib(r.Out, "Root").Skip(4).Take(5));
                string[] held = Ib(r.Out, "Held");
                Assert.Equal("exists", held[7]);
                Assert.StartsWith("файл ИБ не прочитан: ", held[8]);
            }
        }

        [Fact]
        public void Fast_ReadsOnlyTheLog()
        {
            using (Sandbox s = new Sandbox())
            {
                MakeMachine(s);
                // Corp has no log, so with -fast it is left undetermined, while Log still gets
                // Базовая from its 1Cv8Log entry.
                var r = s.Run("-fast");
                Assert.Equal(0, r.Code);
                Assert.Equal(new[] { "не определена", "в быстром режиме файл ИБ не сканировался; журнал не дал редакцию" },
                    Ib(r.Out, "Corp").Where((f, i) => i == 5 || i == 8));
                Assert.Equal(new[] { "Базовая", "журнал: AccountingBase (по журналу 1С, быстрый режим)" },
                    Ib(r.Out, "Log").Where((f, i) => i == 5 || i == 8));
            }
        }
    }
}
