/*
 * Turns plain text subtitle files into game command function files, driven by the console prompt
 * loop in Main. A name typed at the prompt is read from txt/<name>.txt, and ReadAndWrite turns
 * each text line into a timed summon command in subtitles/<name>/timer.mcfunction. WriteStart,
 * WriteTick and WriteEnd then add the start, shared tick and end functions. The static interval
 * and distance settings, changed with *set, are read by ReadAndWrite, so a change applies to the
 * next file generated. Text holds the colour and format flags from a "####" line and applies them
 * to the next text line only.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Subtitle
{
    class Program
    {
        /// <summary>
        /// Score gap between successive subtitle lines in the timer function; *set interval with no
        /// value restores 10.
        /// </summary>
        static int interval = 10;
        /// <summary>
        /// X offset written into the position of each summon command; *set distance with no value
        /// restores 2.
        /// </summary>
        static int distance = 2;
        /// <summary>
        /// Loops until *exit or end of input; a failure inside a command is printed and the loop
        /// carries on.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("字幕生成器 by Veltaza");
            Console.WriteLine("注意，请将字幕文件放到functions下的txt文件夹中，将本程序直接放到functions文件夹下，否则会读取失败");
            bool running = true;
            while(running) 
            {
                Console.Write(">>>");
                string input = Console.ReadLine() ?? "*exit";
                // Input starting with "*" is a command, and the end of the input counts as "*exit".
                // Anything else is taken as a subtitle file name under txt, without the .txt
                // extension.
                if (input.StartsWith("*")) 
                {
                    if (input.StartsWith("*set")) 
                    {
                        // Removing "*set" keeps the space after it, so the split has an empty
                        // first item: "*set interval 5" gives ["", "interval", "5"], and "*set"
                        // alone gives [""], which shows the usage text.
                        input = input.Substring(4);
                        string[] ss = input.Split(' ');
                        if (ss.Length == 1)
                        {
                            Console.ForegroundColor = ConsoleColor.Blue;
                            Console.WriteLine("用法：*set <设置项> [参数] 或者 *set -list");
                            Console.WriteLine("可用的<设置项>有：\ninterval\t\t行间距\ndistance\t\t字幕距离");
                            Console.WriteLine("参数若不设置，则为默认值");
                            Console.ResetColor();
                        }
                        else if (ss.Length == 3 || (ss.Length == 2 && ss[1] != "-list")) 
                        {
                            // Reached with three items, which set a value, or two items other than
                            // "-list", which reset that setting to its default; "-list" alone
                            // falls to the branch below.
                            switch (ss[1]) 
                            {
                                case "interval":
                                    try 
                                    {
                                        // If the number does not parse, the exception skips this
                                        // assignment, so the old value stays and only the error is
                                        // shown.
                                        interval = ss.Length == 3 ? int.Parse(ss[2]) : 10;
                                        Console.ForegroundColor = ConsoleColor.Blue;
                                        Console.WriteLine("已将设置interval设置为{0}", interval);
                                        Console.ResetColor();
                                    }
                                    catch (Exception e) 
                                    {
                                        Console.ForegroundColor = ConsoleColor.Red;
                                        Console.WriteLine("[错误]" + e.Message);
                                        Console.ResetColor();
                                    }
                                    break;
                                case "distance":
                                    try 
                                    {
                                        distance = ss.Length == 3 ? int.Parse(ss[2]) : 2;
                                        Console.ForegroundColor = ConsoleColor.Blue;
                                        Console.WriteLine("已将设置distance设置为{0}", distance);
                                        Console.ResetColor();
                                    }
                                    catch (Exception e) 
                                    {
                                        Console.ForegroundColor = ConsoleColor.Red;
                                        Console.WriteLine("[错误]" + e.Message);
                                        Console.ResetColor();
                                    }
                                    break;
                                default:
                                    Console.ForegroundColor = ConsoleColor.Red;
                                    Console.WriteLine("[错误]未知的设置项" + ss[1]);
                                    Console.ResetColor();
                                    break;
                            }
                        }
                        else if (ss.Length == 2) 
                        {
                            if (ss[1] == "-list") 
                            {
                                Console.ForegroundColor = ConsoleColor.Blue;
                                Console.WriteLine("interval:    {0}", interval);
                                Console.WriteLine("distance:    {0}", distance);
                                Console.ResetColor();
                            }
                        }
                    } 
                    else 
                    {
                        // Only exact matches count, so a trailing space after a command makes it
                        // unknown.
                        switch (input) 
                        {
                            case "*exit":
                                running = false;
                                break;
                            case "*help":
                                Console.ForegroundColor = ConsoleColor.Blue;
                                Console.WriteLine("<字幕文件名>\t\t生成字幕");
                                Console.WriteLine("*exit\t\t\t退出");
                                Console.WriteLine("*help\t\t\t帮助");
                                Console.WriteLine("*list\t\t\t展示所有可用字幕文件");
                                Console.WriteLine("*set\t\t\t设置");
                                Console.ResetColor();
                                break;
                            case "*list":
                                Console.ForegroundColor = ConsoleColor.Blue;
                                Console.WriteLine("目前可用文件");
                                // The path is relative to the working directory, and each file is
                                // printed as returned, with the txt folder in front.
                                var tmp = Directory.GetFiles(@"txt", "*.txt");
                                foreach (var s in tmp) 
                                {
                                    Console.WriteLine(s);
                                }
                                Console.ResetColor();
                                break;
                            default:
                                Console.ForegroundColor = ConsoleColor.Red;
                                Console.WriteLine("[错误]未知的命令" + input);
                                Console.ResetColor();
                                break;
                        }
                    }
                } 
                else 
                {
                    Console.WriteLine("正在尝试读取" + input + ".txt");
                    try 
                    {
                        // The name is used as typed in paths and in every generated command, so
                        // "intro" reads txt/intro.txt and writes to subtitles/intro.
                        string[] ss = File.ReadAllLines(@"txt/" + input + ".txt");
                        Directory.CreateDirectory(@"subtitles/" + input);
                        // Creating the three files empties any left from an earlier run, which
                        // matters because ReadAndWrite and WriteStart only append. tick.mcfunction
                        // is not touched here because all subtitles share it.
                        File.Create(@"subtitles/" + input + @"/timer.mcfunction").Close();
                        File.Create(@"subtitles/" + input + @"/start.mcfunction").Close();
                        File.Create(@"subtitles/" + input + @"/end.mcfunction").Close();
                        // If a step throws, the steps after it are skipped and the message is
                        // shown, so a run can leave the folder partly written.
                        ReadAndWrite(ss, input);
                        WriteStart(input);
                        WriteTick(input);
                        WriteEnd(input);
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("字幕{0}生成完毕!", input);
                        Console.ResetColor();
                    }
                    catch (Exception e) 
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("[错误]" + e.Message);
                        Console.ResetColor();
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites end.mcfunction with lines that clear both tags from every player and set this
        /// subtitle's score to -1 so the tick stops counting. They also kill every text_display
        /// tagged subt_line, the tag all generated lines carry.
        /// </summary>
        private static void WriteEnd(string s) 
        {
            File.WriteAllLines(@"subtitles/" + s + @"/end.mcfunction", new string[] {
                "tag @a remove subt_" + s + "_tag",
                "tag @a remove subt_watching",
                "scoreboard players set subt_" + s + " subt_timer -1",
                "kill @e[tag=subt_line, type=text_display]"
            });
            // An optional hand-written _end.mcfunction in the same folder is appended after the
            // fixed lines, so its commands survive regeneration.
            if (File.Exists(@"subtitles/" + s + @"/_end.mcfunction")) 
            {
                File.AppendAllLines(@"subtitles/" + s + @"/end.mcfunction", File.ReadAllLines(@"subtitles/" + s + @"/_end.mcfunction"));
            }
        }

        private static void WriteTick(string s)
        {
            // One tick file is shared by every subtitle. The two lines of s are appended only when
            // it does not hold them yet, so generating s again does not run its timer twice. The
            // score only counts up while it is 0 or above. start sets it to 0 and end sets it to
            // -1, which stops the count.
            string[] tick = new string[] {"execute as @a[tag=subt_" + s + "_tag] at @s run function subtitle:subtitles/" + s + "/timer",
                "execute if score subt_" + s + " subt_timer matches 0.. run scoreboard players add subt_" + s + " subt_timer 1"};
            // Only the first tick line is searched for; when it is found, both lines are taken to
            // be present.
            if (!File.Exists(@"subtitles/tick.mcfunction") || Array.IndexOf(File.ReadAllLines(@"subtitles/tick.mcfunction"), tick[0]) < 0)
            {
                File.AppendAllLines(@"subtitles/tick.mcfunction", tick);
            }
        }

        /// <summary>
        /// Builds the function that begins playback for the player who runs it. It adds the shared
        /// watching tag and this subtitle's tag, so the tick runs the timer at that player, and
        /// sets the score to 0 so counting starts.
        /// </summary>
        private static void WriteStart(string s) 
        {
            File.AppendAllLines(@"subtitles/" + s + @"/start.mcfunction", new string[] { @"tag @s add subt_watching"});
            File.AppendAllLines(@"subtitles/" + s + @"/start.mcfunction", new string[] { @"tag @s add subt_" + s + "_tag"});
            File.AppendAllLines(@"subtitles/" + s + @"/start.mcfunction", new string[] { "scoreboard players set subt_" + s + " subt_timer 0"});
            // As with _end, a hand-written _start.mcfunction is copied to the end of
            // start.mcfunction.
            if (File.Exists(@"subtitles/" + s + @"/_start.mcfunction")) 
            {
                File.AppendAllLines(@"subtitles/" + s + @"/start.mcfunction", File.ReadAllLines(@"subtitles/" + s + @"/_start.mcfunction"));
            }
        }

        /// <summary>
        /// Walks the source lines in order, keeping one Text for pending style. Each line that is
        /// neither a comment nor a style line adds one summon command to timer.mcfunction, and a
        /// final line calls end.
        /// </summary>
        private static void ReadAndWrite(string[] ss, string name) 
        {
            Text t = new Text();
            int lines = 0;
            for (int i = 0; i < ss.Length; i++) 
            {
                // Lines starting with "#/#/" are skipped and produce nothing.
                if (ss[i].StartsWith("#/#/")) 
                {
                    continue;
                } 
                else if (ss[i].StartsWith("####")) 
                {
                    // A style line such as "####red|bold" gives ["red", "bold"]; several style
                    // lines before one text line add to the same Text.
                    string tmp = ss[i].Substring(4);
                    string[] tmpss = tmp.Split('|');
                    // i is passed so that warnings can name the source line.
                    t.Set(tmpss, i);
                    continue;
                } 
                else 
                {
                    // lines is the subt_timer score at which this text line is summoned. The first
                    // line fires at 0 and each later one interval higher, so with interval 10 the
                    // lines fire at 0, 10, 20. The subtitle text is escaped for the JSON string and
                    // then for the single-quoted NBT string that holds the JSON.
                    string tmp = "execute if score subt_" + name + " subt_timer matches " + lines + " run summon text_display ~" + 
                    distance + " ~-5 ~ {billboard:\"center\",alignment:\"center\",Tags:[\"subt_line\"],text:'{\"text\":\"" +
                    ss[i].Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\\", "\\\\").Replace("'", "\\'") + "\"";
                    // Null when no style line set a colour, so no colour key is written.
                    if (t.Color != null) 
                    {
                        tmp = tmp + ",\"color\":\"" + t.Color + "\"";
                    }
                    if (t.Other.Count != 0) 
                    {
                        foreach (string o in t.Other) 
                        {
                            // Each flag becomes a JSON key set to true, so "bold" adds
                            // ,"bold":true.
                            tmp = tmp + ",\"" + o + "\":true";
                        }
                    }
                    // Closes the JSON object, the quoted NBT string and the summon compound. The
                    // newline ends the command because raw bytes are written, not lines.
                    tmp = tmp + @"}'}" + "\n";
                    using (FileStream fs = 
                        new FileStream(@"subtitles/" + name + @"/timer.mcfunction", FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(tmp);
                        fs.Write(bytes, 0, bytes.Length);
                    }
                    // Advancing only for text lines means comment and style lines take no time
                    // slot.
                    lines = lines + interval;
                    // A fresh Text drops the style, so a style line affects just the next text
                    // line.
                    t = new Text();
                }
            }

            // After the loop, lines is one interval past the last text line, and end runs 120
            // score points later. With three lines at interval 10, the lines fire at 0, 10 and 20,
            // lines is 30, and end fires at 150.
            File.AppendAllLines(@"subtitles/" + name + @"/timer.mcfunction", new string[] {"execute if score subt_" + name + " subt_timer matches " + (
                lines + 120) +" run function subtitle:subtitles/" + name + "/end"});
        }
    }

    /// <summary>
    /// Style for one subtitle line: one colour and any number of format flags, checked against
    /// shared name lists.
    /// </summary>
    public class Text 
    {
        /// <summary>
        /// Colour names accepted by IsColor; filled by the constructor and shared by all instances.
        /// </summary>
        public static ArrayList colors = new ArrayList();
        /// <summary>
        /// Format flag names accepted by IsOther; filled the same way.
        /// </summary>
        public static ArrayList others = new ArrayList();
        /// <summary>
        /// Stays null until Set meets a colour name.
        /// </summary>
        private string _color;
        private ArrayList _other = new ArrayList();

        public string Color { get => _color; }
        public ArrayList Other { get => _other; }

        /// <summary>
        /// The lists are static, so they only hold names once a Text has been built. Here IsColor
        /// and IsOther are only reached through Set on an instance, which keeps that order.
        /// </summary>
        public Text() 
        {
            colors.Add("black");
            colors.Add("dark_blue");
            colors.Add("dark_green");
            colors.Add("dark_aqua");
            colors.Add("dark_red");
            colors.Add("dark_purple");
            colors.Add("gold");
            colors.Add("gray");
            colors.Add("dark_gray");
            colors.Add("blue");
            colors.Add("green");
            colors.Add("aqua");
            colors.Add("red");
            colors.Add("light_purple");
            colors.Add("yellow");
            colors.Add("white");
            others.Add("bold");
            others.Add("italic");
            others.Add("underlined");
            others.Add("strikethrough");
            others.Add("obfuscated");
        }

        public static bool IsColor(string s) 
        {
            return colors.Contains(s);
        }

        public static bool IsOther(string s) 
        {
            return others.Contains(s);
        }

        /// <summary>
        /// Sorts each token. A colour replaces the current one, with a warning if one was already
        /// set. A flag is added to Other. Anything else, including the empty token from a bare
        /// "####", is warned about and dropped. Warnings show i + 1, the 1-based line number in the
        /// source file.
        /// </summary>
        public void Set(string[] ss, int i) 
        {
            foreach (string s in ss) 
            {
                if (IsColor(s)) 
                {
                    if (_color != null) 
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine("[警告]在{0}行出现过多的颜色属性", i + 1);
                        Console.ResetColor();
                    }
                    _color = s;
                } 
                else if (IsOther(s)) 
                {
                    _other.Add(s);
                } 
                else 
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("[警告]在{0}行出现无效的属性", i + 1);
                    Console.ResetColor();
                }
            }
        }
    }
}
