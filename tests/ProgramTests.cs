/*
 * These tests reach the non-public static methods of XLS2csv.Program through reflection and check
 * what they write and print. GenCSV converts a sample workbook from the excel folder beside the
 * test binaries into a per-test temp folder and reads the result back. ConsoleOutput captures
 * printed messages by swapping Console.Out and restoring it afterwards. The assertions fix the
 * output for each target extension: tab-separated text, JSON keyed by id, C# and ActionScript
 * class text, and the messages for missing, non-Excel and malformed input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using XLS2csv;
using Xunit;

// One class, so the tests that swap Console.Out never run side by side.
public class ProgramTests
{
    /// <summary>
    /// The type is looked up by name in the assembly that holds JSON.
    /// </summary>
    static readonly Type Program = typeof(JSON).Assembly.GetType("XLS2csv.Program");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder name. Nothing
    /// here creates the folder; genCSV has to create it.
    /// </summary>
    readonly string outDir = Path.Combine(Path.GetTempPath(), "xls2json-" + Guid.NewGuid());

    /// <summary>
    /// Only non-public static methods are found, so a public method of that name gives null here.
    /// An exception inside the method arrives wrapped in a TargetInvocationException.
    /// </summary>
    static object Call(string method, params object[] args)
    {
        return Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    static string Sample(string name)
    {
        return Path.Combine(AppContext.BaseDirectory, "excel", name);
    }

    // Runs genCSV as Main does and returns the written target file.
    string GenCSV(string source, string target)
    {
        // The target can include a subfolder, such as sub/Item.txt, which genCSV has to create.
        string path = Path.Combine(outDir, target);
        Call("genCSV", source, path);
        return File.ReadAllText(path);
    }

    static string ConsoleOutput(Action action)
    {
        var old = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            // The restore sits in finally so that a failing action does not leave later output
            // redirected into the writer.
            Console.SetOut(old);
        }
        return writer.ToString();
    }

    [Fact]
    public void XlsxFirstSheetIsWrittenAsTabSeparatedText()
    {
        // Every sheet row is kept in order, including the caption, name and type rows and the row
        // whose id starts with #. Cells are joined by tabs and each line ends in \r\n.
        Assert.Equal(
            "编号\t名称\t价格\t可叠加\t掉落\r\n" +
            "id\tname\tprice\tstack\tdrops\r\n" +
            "int\tstring\tfloat\tbool\tint[]\r\n" +
            "1\t木剑\t10.5\t0\t1,2\r\n" +
            "#3\t草稿\t0\t0\t6\r\n" +
            "2\t铁剑\t20.25\t1\t3,4,5\r\n",
            GenCSV(Sample("Item.xlsx"), "sub/Item.txt"));
    }

    [Fact]
    public void XlsFirstSheetIsWrittenAsTabSeparatedText()
    {
        // The trailing tab on each line means an eighth column whose cells all come out empty.
        Assert.Equal(
            "编号\t名称\t血量\t速度\t首领\t技能\t种类\t\r\n" +
            "id\tname\thp\tspeed\tboss\tskills\tkind\t\r\n" +
            "int\tstring\tint\tfloat\tbool\tint[]\tMonsterKind\t\r\n" +
            "101\t史莱姆\t50\t1.5\t0\t1\t1\t\r\n" +
            "#102\t废弃\t0\t0\t0\t2\t1\t\r\n" +
            "103\t巨龙\t5000\t3.25\t1\t7,8\t2\t\r\n",
            GenCSV(Sample("Monster.xls"), "Monster.txt"));

        // A target with no folder part is written in the current folder.
        string old = Directory.GetCurrentDirectory();
        // This changes the current folder for the whole process. The earlier call has already
        // created outDir.
        Directory.SetCurrentDirectory(outDir);
        try
        {
            Call("genCSV", Sample("Monster.xls"), "Here.txt");
        }
        finally
        {
            Directory.SetCurrentDirectory(old);
        }
        Assert.True(File.Exists(Path.Combine(outDir, "Here.txt")));
    }

    [Fact]
    public void MissingAndNonExcelFilesAreReportedAndWriteNothing()
    {
        string target = Path.Combine(outDir, "none.txt");
        string missing = Path.Combine(outDir, "missing.xlsx");
        // GetTempFileName creates an empty .tmp file, so the file exists but is not .xls or .xlsx.
        string text = Path.GetTempFileName();

        Assert.Contains(missing + "不存在", ConsoleOutput(() => Call("genCSV", missing, target)));
        Assert.Contains("不是Excel文件： " + text, ConsoleOutput(() => Call("genCSV", text, target)));
        // Neither failed call may create the output folder.
        Assert.False(Directory.Exists(outDir));
    }

    [Fact]
    public void JsonTargetHoldsTypedRowsKeyedByIdAndDecodesToHashtables()
    {
        string json = GenCSV(Sample("Item.xlsx"), "Item.json");

        JObject rows = JObject.Parse(json);
        // Only ids 1 and 2 become keys, so the #3 row is left out. The ids are sorted because
        // property order is not part of the check.
        Assert.Equal(new[] { "1", "2" }, rows.Properties().Select(row => row.Name).OrderBy(id => id));
        Assert.Equal(JTokenType.Integer, rows["1"]["id"].Type);
        Assert.Equal(JTokenType.String, rows["1"]["name"].Type);
        Assert.Equal(JTokenType.Float, rows["1"]["price"].Type);
        Assert.Equal(JTokenType.Boolean, rows["1"]["stack"].Type);
        Assert.Equal(JTokenType.Array, rows["1"]["drops"].Type);

        // Untyped decoding gives a Hashtable for each object, long for integers, double for
        // decimals and an ArrayList for arrays.
        Hashtable table = (Hashtable)JSON.Decode(json);
        Hashtable second = (Hashtable)table["2"];
        Assert.Equal(2L, second["id"]);
        Assert.Equal("铁剑", second["name"]);
        Assert.Equal(20.25, second["price"]);
        Assert.Equal(true, second["stack"]);
        Assert.Equal(new ArrayList { 3L, 4L, 5L }, (ArrayList)second["drops"]);
        Assert.Equal(false, ((Hashtable)table["1"])["stack"]);
        Assert.Equal("", JSON.Decode(""));
        Assert.Null(JSON.Decode("null"));
        // The typed overload turns the "1" and "2" keys into ints and fills Item.drops as an
        // int[].
        var typed = (Dictionary<int, Item>)JSON.Decode(json, typeof(Dictionary<int, Item>));
        Assert.Equal(new[] { 1, 2 }, typed[1].drops);
    }

    [Fact]
    public void CsTargetIsAClassNamedAfterTheFile()
    {
        string code = GenCSV(Sample("Monster.xls"), "Monster.cs");

        // Generated lines end in \r\n, so each check stops at \r.
        Assert.Contains("\tpublic class Monster{\r", code);
        Assert.Contains("\t\tpublic int id;\r", code);
        Assert.Contains("\t\tpublic float speed;\r", code);
        Assert.Contains("\t\tpublic int[] skills;\r", code);
        Assert.Contains("\t\tpublic MonsterKind kind;\r", code);
        Assert.Contains("static public Dictionary<string, Monster> temples", code);
        Assert.Contains("\t\t\t\ttp.name=(string)tb[\"name\"];\r", code);
        Assert.Contains("\t\t\t\ttp.kind=(MonsterKind)tb[\"kind\"];\r", code);
    }

    [Fact]
    public void AsTargetMapsTheTypeRowToActionScriptTypes()
    {
        string code = GenCSV(Sample("Monster.xls"), "Monster.as");

        Assert.Contains("\tpublic class Monster{\r", code);
        Assert.Contains("\t\tpublic var skills:Array;\r", code);
        Assert.Contains("\t\tpublic var speed:Number;\r", code);
        Assert.Contains("\t\tpublic var name:String;\r", code);
        Assert.Contains("\t\tpublic var boss:Boolean;\r", code);
        // The MonsterKind column is int here, while the C# target keeps MonsterKind.
        Assert.Contains("\t\tpublic var kind:int;\r", code);
    }

    [Fact]
    public void ToJsonReportsBadCellsAndRepeatedIds()
    {
        // The sheet text has a caption row, a name row, a type row and then data. Row one puts abc
        // in an int column, and row two repeats id 1.
        string txt = "编号\t数量\r\nid\tcount\r\nint\tint\r\n1\tabc\r\n1\t5\r\n";
        string json = null;

        string log = ConsoleOutput(() => json = (string)Call("toJSON", txt));

        Assert.Contains("该单元格不符合所需要类型格式：int", log);
        Assert.Contains("警告ID重复:1", log);
        // The bad count cell is dropped from row one, and the repeated id 1 with count 5 does not
        // replace it.
        Assert.Equal("{\"1\":{\"id\":1}}", json);
    }
}

/// <summary>
/// Item has only drops, so typed decoding has to skip the JSON fields Item does not declare.
/// </summary>
public class Item
{
    public int[] drops;
}
