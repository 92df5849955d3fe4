/*
 * Runs the built subtitle program as a child process in a temporary folder, types lines into its
 * standard input, and checks both what it prints and the mcfunction files it writes under
 * subtitles. Functions prepares the txt input, Run drives one session and returns its output, and
 * Read loads a generated file, and the tests call them in that order. The typed lines of a test
 * all go to one process, so settings changed by *set last only for that session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Subtitle.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The tail of one timer line. {0} is the distance used as the x offset, {1} the escaped
        /// text, and {2} any extra JSON style members with a leading comma. Doubled braces are
        /// literal braces for string.Format.
        /// </summary>
        const string Summon = " run summon text_display ~{0} ~-5 ~ {{billboard:\"center\",alignment:\"center\",Tags:[\"subt_line\"],text:'{{\"text\":\"{1}\"{2}}}'}}";

        /// <summary>
        /// A fresh functions folder whose txt folder holds name.txt with the given lines.
        /// </summary>
        static string Functions(string name, params string[] lines)
        {
            // Each call gets its own temp directory, so no two tests share txt or subtitles
            // folders.
            string dir = Directory.CreateTempSubdirectory("functions").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "txt"));
            File.WriteAllLines(Path.Combine(dir, "txt", name + ".txt"), lines);
            return dir;
        }

        /// <summary>
        /// Starts the built program in dir, types the lines and closes its input, and returns what it printed.
        /// </summary>
        static string Run(string dir, params string[] typed)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Runs the assembly the tests compiled against, with dir as working directory, so the
            // program reads txt and writes subtitles there.
            start.ArgumentList.Add(typeof(Subtitle.Text).Assembly.Location);
            using (Process p = Process.Start(start))
            {
                foreach (string line in typed)
                {
                    p.StandardInput.WriteLine(line);
                }
                // Closing input marks the end of typed lines, so a session without *exit can still
                // finish and ReadToEnd can return.
                p.StandardInput.Close();
                // Reading all output before waiting keeps the child from blocking on a full output
                // pipe while the test waits for it to exit.
                string output = p.StandardOutput.ReadToEnd();
                // Allows up to 60000 ms, then requires a normal zero exit code.
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        static string[] Read(string dir, string path)
        {
            return File.ReadAllLines(Path.Combine(dir, "subtitles", path));
        }

        [Fact]
        public void Generate_WritesTimerStartEndAndTick()
        {
            string dir = Functions("demo", "Hello world", "####red|bold", "Say \"hi\", it's \\ me", "#/#/ a note", "Third");
            // The typed name selects txt/demo.txt and produces the success message.
            Assert.Contains("字幕demo生成完毕!", Run(dir, "demo"));
            // Quotes and backslashes are escaped for the JSON and then for the quoted NBT string.
            // The tag line styles only the next text line, the #/#/ line takes no time slot, and
            // end comes at the last line's 20 plus interval 10 plus 120.
            Assert.Equal(new[] {
                "execute if score subt_demo subt_timer matches 0" + string.Format(Summon, 2, "Hello world", ""),
                "execute if score subt_demo subt_timer matches 10" + string.Format(Summon, 2, "Say \\\\\"hi\\\\\", it\\'s \\\\\\\\ me", ",\"color\":\"red\",\"bold\":true"),
                "execute if score subt_demo subt_timer matches 20" + string.Format(Summon, 2, "Third", ""),
                "execute if score subt_demo subt_timer matches 150 run function subtitle:subtitles/demo/end"
            }, Read(dir, "demo/timer.mcfunction"));
            Assert.Equal(new[] { "tag @s add subt_watching", "tag @s add subt_demo_tag", "scoreboard players set subt_demo subt_timer 0" },
                Read(dir, "demo/start.mcfunction"));
            Assert.Equal(new[] { "tag @a remove subt_demo_tag", "tag @a remove subt_watching", "scoreboard players set subt_demo subt_timer -1",
                "kill @e[tag=subt_line, type=text_display]" }, Read(dir, "demo/end.mcfunction"));
            // The tick file runs the timer for players holding the demo tag. It only counts up
            // while the score is 0 or more, so start's 0 begins counting and end's -1 stops it.
            Assert.Equal(new[] { "execute as @a[tag=subt_demo_tag] at @s run function subtitle:subtitles/demo/timer",
                "execute if score subt_demo subt_timer matches 0.. run scoreboard players add subt_demo subt_timer 1" },
                Read(dir, "tick.mcfunction"));
        }

        [Fact]
        public void Generate_AppendsHandWrittenFilesLastAndStartsAgainFromEmpty()
        {
            string dir = Functions("a", "only");
            Directory.CreateDirectory(Path.Combine(dir, "subtitles", "a"));
            File.WriteAllLines(Path.Combine(dir, "subtitles", "a", "_start.mcfunction"), new[] { "say hi" });
            File.WriteAllLines(Path.Combine(dir, "subtitles", "a", "_end.mcfunction"), new[] { "say one", "say bye" });
            // Generating a twice checks that the second run rewrites the files rather than
            // appending. The timer keeps one text line plus the end line, and tick keeps two
            // lines.
            Run(dir, "a", "a");
            Assert.Equal(2, Read(dir, "a/timer.mcfunction").Length);
            // The content of _start follows the three generated start commands.
            Assert.Equal(new[] { "tag @s add subt_watching", "tag @s add subt_a_tag", "scoreboard players set subt_a subt_timer 0", "say hi" },
                Read(dir, "a/start.mcfunction"));
            string[] end = Read(dir, "a/end.mcfunction");
            // Four generated end commands come first, then both _end lines in file order.
            Assert.Equal(6, end.Length);
            Assert.Equal("say bye", end[5]);
            Assert.Equal(2, Read(dir, "tick.mcfunction").Length);
        }

        [Fact]
        public void TagWarnings_NameTheTagLineAndTheLaterColourWins()
        {
            string dir = Functions("w", "one", "two", "####blue|green|foo", "three");
            string output = Run(dir, "w");
            // Lines are counted from 1 in the txt file, so the tag line is 3. Blue then green is
            // too many colours and foo is invalid, yet generation still completes.
            Assert.Contains("[警告]在3行出现过多的颜色属性", output);
            Assert.Contains("[警告]在3行出现无效的属性", output);
            // Index 2 is the line for three at tick 20, where green has replaced blue.
            Assert.EndsWith("'{\"text\":\"three\",\"color\":\"green\"}'}", Read(dir, "w/timer.mcfunction")[2]);
        }

        [Fact]
        public void Set_ChangesTheNextGenerationAndRejectsANonNumber()
        {
            string dir = Functions("s", "one", "two");
            // The rejected *set interval x leaves interval at 5. The second line's tick of 5 and
            // the end tick of 130 = 5 + 5 + 120 show this.
            string output = Run(dir, "*set interval 5", "*set distance 7", "*set interval x", "s");
            Assert.Contains("[错误]", output);
            Assert.Equal(new[] {
                "execute if score subt_s subt_timer matches 0" + string.Format(Summon, 7, "one", ""),
                "execute if score subt_s subt_timer matches 5" + string.Format(Summon, 7, "two", ""),
                "execute if score subt_s subt_timer matches 130 run function subtitle:subtitles/s/end"
            }, Read(dir, "s/timer.mcfunction"));
        }

        [Fact]
        public void Set_ShowsUsageResetsToDefaultsAndLists()
        {
            // An empty txt file is enough because nothing is generated. *set with a name but no
            // value resets that setting to its default, 10 or 2.
            string output = Run(Functions("x"), "*set", "*set interval 5", "*set distance 7", "*set interval", "*set distance", "*set foo", "*set -list");
            Assert.Contains("用法：*set <设置项> [参数] 或者 *set -list", output);
            Assert.Contains("已将设置interval设置为10", output);
            Assert.Contains("已将设置distance设置为2", output);
            Assert.Contains("[错误]未知的设置项foo", output);
            // After the resets, -list prints both defaults on consecutive lines.
            Assert.Contains("interval:    10" + Environment.NewLine + "distance:    2", output);
        }

        [Fact]
        public void List_ShowsTheSubtitleFiles()
        {
            // Path.Combine gives the platform separator that the printed path uses.
            Assert.Contains(Path.Combine("txt", "demo.txt"), Run(Functions("demo"), "*list"));
        }

        [Fact]
        public void Help_ShowsTheCommands()
        {
            string output = Run(Functions("x"), "*help");
            Assert.Contains("*list\t\t\t展示所有可用字幕文件", output);
            Assert.Contains("*set\t\t\t设置", output);
        }

        [Fact]
        public void Errors_ReportAndThePromptGoesOnUntilExit()
        {
            // Lines typed after *exit are never read, so the later *help must leave no trace in
            // the output.
            string output = Run(Functions("x"), "missing", "*bogus", "*exit", "*help");
            // A missing file prints an error on the line right after the reading message, and the
            // prompt carries on.
            Assert.Contains("正在尝试读取missing.txt" + Environment.NewLine + "[错误]", output);
            Assert.Contains("[错误]未知的命令*bogus", output);
            Assert.DoesNotContain("帮助", output);
        }
    }
}
