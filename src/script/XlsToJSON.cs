/*
 * Converts the Excel workbooks listed in the app settings into text, JSON, C# or ActionScript
 * files. Main uses the ExcelPath setting as the source folder, treats every other key as a
 * workbook name and uses its value as the output path. genCSV picks the .xls or .xlsx reader, the
 * parse methods flatten the first sheet into tab-separated rows joined by \r\n, and genCode
 * converts that text according to the output extension and writes it as UTF-8. The converters read
 * row 0 as descriptions, row 1 as field names, row 2 as type names and the later rows as data.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;
using System.Configuration;
using Excel;
using System.Data;
using Newtonsoft.Json.Linq;

namespace XLS2csv
{
    class Program
    {
        /// <summary>
        /// A missing file or any other extension only prints a message. The extension test is
        /// case-sensitive, so ".XLS" is not read. A name ending in ".xlsx" does not end in ".xls",
        /// so the order of the two tests does not matter.
        /// </summary>
        static void genCSV(string sourceFile, string targetFile)
        {
            if (File.Exists(sourceFile))
            {
                Console.WriteLine("正在解析: " + sourceFile);
                string tempCSV = "";
                if (sourceFile.EndsWith(".xls"))
                {
                    tempCSV=parseXLS(sourceFile);
					genCode(tempCSV, targetFile);
                }
                else if (sourceFile.EndsWith(".xlsx"))
                {
                    tempCSV=parseXLSX(sourceFile);
                    genCode(tempCSV, targetFile);
                }
                else
                {
                    Console.WriteLine("不是Excel文件： "+sourceFile);
                }
            }
            else
            {
                Console.WriteLine(sourceFile + "不存在");
            }
        }

        static void Main(string[] args)
        {
            Console.WriteLine("Excel文件转文本文件(txt)");
            Console.WriteLine("------------------------------------------");
            string filePath = ConfigurationManager.AppSettings["ExcelPath"];
            Console.WriteLine("Excel文件所在路径:\n   " + filePath);
            // Enumerating AppSettings yields its keys. For example, key item.xlsx with value
            // out/item.json reads ExcelPath/item.xlsx and writes out/item.json.
            foreach (string tk in ConfigurationManager.AppSettings)
            {
                if (tk != null&& tk!="ExcelPath")
                {
                    string realFile = filePath + "/" + tk;
                    genCSV(realFile, ConfigurationManager.AppSettings[tk]);
                }
            }
            Console.WriteLine("处理完成");
            Console.WriteLine("------------------------------------------");
            // Waits for a key press so the console stays open after the run.
            Console.ReadKey();
        }
		/// <summary>
		/// Reads only the first sheet (table 0) of a binary .xls workbook. A tab follows every
		/// cell, the last one included, and \r\n ends every row, so a row a,b becomes a\tb\t\r\n
		/// and an empty cell adds nothing between its tabs.
		/// </summary>
		private static string parseXLS(string sourceFile){
			FileStream stream = File.Open(sourceFile, FileMode.Open, FileAccess.Read);
            IExcelDataReader excelReader = ExcelReaderFactory.CreateBinaryReader(stream);

            DataSet result = excelReader.AsDataSet();
			
            StringBuilder strBuilt = new StringBuilder();
			
			int i = 0;
            int sheetCount = 0;
			while (i < result.Tables[sheetCount].Rows.Count)
			{
				for (int j = 0; j < result.Tables[sheetCount].Columns.Count; j++)
				{
					strBuilt.Append(result.Tables[sheetCount].Rows[i][j]);
					strBuilt.Append("\t");
				}
				i++;
				strBuilt.Append("\r\n");
			}
			
            //关闭流
            stream.Close();
			return strBuilt.ToString();
		}
        /// <summary>
        /// Flattens .xlsx workbooks the same way, except that no tab follows the last column, so a
        /// row a,b becomes a\tb\r\n. The converters accept both forms because they stop at, or trim
        /// away, the trailing empty names.
        /// </summary>
        private static string parseXLSX(string sourceFile)
        {
            FileStream stream = File.Open(sourceFile, FileMode.Open, FileAccess.Read);
            IExcelDataReader excelReader = ExcelReaderFactory.CreateOpenXmlReader(stream);

            DataSet result = excelReader.AsDataSet();

            StringBuilder strBuilt = new StringBuilder();

            int i = 0;
            int sheetCount = 0;
            while (i < result.Tables[sheetCount].Rows.Count)
            {
                for (int j = 0; j < result.Tables[sheetCount].Columns.Count; j++)
                {
                    if(j==result.Tables[sheetCount].Columns.Count-1){
                        strBuilt.Append(result.Tables[sheetCount].Rows[i][j]);
                    }else{
                        strBuilt.Append(result.Tables[sheetCount].Rows[i][j]);
                        strBuilt.Append("\t");
                    }
                }
                i++;
                strBuilt.Append("\r\n");
            }

            //关闭流
            stream.Close();
            return strBuilt.ToString();
        }
        static void genCode(string txt, string filename)
        {
            string dirs = Path.GetDirectoryName(filename);
            // A bare file name has no directory part, so no folder is created; otherwise a missing
            // folder is created before the file is written.
            if (dirs != "" && !Directory.Exists(dirs))
            {
                Directory.CreateDirectory(dirs);
            }
            if (filename.EndsWith(".json"))
            {
                txt = toJSON(txt);
            }
            else if (filename.EndsWith(".cs"))
            {
                txt = toCS(txt, Path.GetFileNameWithoutExtension(filename));
            }
            else if (filename.EndsWith(".as"))
            {
                txt = toAS(txt, Path.GetFileNameWithoutExtension(filename));
            }
            // File.Create overwrites an existing file, and Encoding.UTF8.GetBytes adds no byte
            // order mark.
            FileStream stream = File.Create(filename);
            byte[] bytes = Encoding.UTF8.GetBytes(txt);
            stream.Write(bytes, 0, bytes.Length);
            stream.Close();
            Console.WriteLine("解析生成: " + filename);
        }

        /// <summary>
        /// Emits a C# class. Its fields come from row 1 (names) and row 2 (types), each with row
        /// 0's description as a doc comment. A static initdata fills the temples dictionary from a
        /// Hashtable of Hashtables, the shape JSON.Decode gives for the JSON that toJSON writes.
        /// Generated lines end with \r only.
        /// </summary>
        private static string toCS(string txt, string className)
        {
            string[] strList = txt.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string[] descList = strList[0].Split('\t');
            string[] namesList = strList[1].Split('\t');
            // Only the columns before the first empty name are emitted, so names id\tname\t\t give
            // a count of 2. The description and type rows need at least that many cells.
            int renderColumnLength = namesList.Length;
            for (int i = 0; i < namesList.Length; i++)
            {
                if (namesList[i] == "")
                {
                    renderColumnLength = i;
                    break;
                }
            }
            string[] typesList = strList[2].Split('\t');
            string code = "using System.Collections.Generic;\rusing System.Collections;\rusing GameLib.game;\rusing GameLib.data.Enum;\rusing GameLib.game.entity;\r";
            code += "namespace data.temple{\r";
            code += "\tpublic class " + className + "{\r";
            for (int i = 0; i < renderColumnLength; i++)
            {
                code += "\t\t/**\r";
                code += "\t\t* " + descList[i] + "\r";
                code += "\t\t*/\r";
                code += "\t\tpublic " + typesList[i] + " " + namesList[i] + ";\r";
            }
            code += "\t\tstatic public Dictionary<string, " + className + "> temples=new Dictionary<string," + className + ">();\r";
            code += "\t\tstatic public void initdata(Hashtable table){\r";
            code += "\t\t\tforeach(DictionaryEntry de in table){\r";
            // Each entry is stored in temples before its fields are cast from the table values of
            // the same name. An entry whose cast throws therefore stays in temples with only the
            // earlier fields set, and the exception is logged.
            code += "\t\t\ttry{\r";
            code += "\t\t\t\t" + className + " tp=new " + className + "();\r";
            code += "\t\t\t\ttemples[(string)de.Key]=tp;\r";
            code += "\t\t\t\tHashtable tb = de.Value as Hashtable;\r";
            for (int i = 0; i < renderColumnLength; i++)
            {
                code += "\t\t\t\ttp." + namesList[i] + "=(" + typesList[i] + ")tb[\"" + namesList[i] + "\"];\r";
            }
            code += "\t\t\t}catch(System.Exception ee){\r\t\t\t\tLOG.log(ee);\r\t\t\t}\r";
            code += "\t\t\t}\r";
            code += "\t\t}\r";
            code += "\t}\r";
            code += "}\r";
            return code;
        }
        /// <summary>
        /// Emits an ActionScript class whose initdata copies every property of each entry onto a
        /// new instance. One typed field is then declared for each named column.
        /// </summary>
        private static string toAS(string txt, string className)
        {
            string[] strList = txt.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string[] descList = strList[0].Split('\t');
            string[] namesList = strList[1].Split('\t');
            int renderColumnLength = namesList.Length;
            for (int i = 0; i < namesList.Length; i++)
            {
                if (namesList[i] == "")
                {
                    renderColumnLength = i;
                    break;
                }
            }
            string[] typesList = strList[2].Split('\t');
            string code = "package data.temple{\r";
            code += "\timport data.enum.*;\r";
            code += "\tpublic class " + className + "{\r";
            code += "\t\tpublic static var temples:Object={}\r";
            code += "\t\tstatic public function initdata(table:Object){\r";
            code += "\t\t\tfor(var id in table){\r";
            code += "\t\t\t\tvar tmp:" + className + "=new " + className + "();\r";
            code += "\t\t\t\ttemples[id]=tmp;\r";
            code += "\t\t\t\tvar tb=table[id];\r";
            code += "\t\t\t\tfor(var o in tb){\r";
            code += "\t\t\t\t\ttmp[o]=tb[o];\r";
            code += "\t\t\t\t}\r";
            code += "\t\t\t}\r";
            code += "\t\t}\r";
            // Maps sheet type names to ActionScript types. For example, float gives Number, int[]
            // gives Array, and a name not in the map, such as an enum name, gives int.
            var types = new Dictionary<string, string>();
            types.Add("float", "Number");
            types.Add("double", "Number");
            types.Add("string", "String");
            types.Add("int","int");
            types.Add("bool","Boolean");
            for (int i = 0; i < renderColumnLength; i++)
            {
                code += "\t\t/**\r";
                code += "\t\t* " + descList[i] + "\r";
                code += "\t\t*/\r";
                string type = typesList[i];
                // A '[' after position 0 marks an array type, so a type that starts with '[' is
                // not treated as an array.
                if (type.IndexOf("[") > 0)
                {
                    type = type.Substring(0, type.IndexOf("["));
                    code += "\t\tpublic var " + namesList[i] + ":Array;\r";
                }else if(types.ContainsKey(type)){
                    code += "\t\tpublic var " + namesList[i] + ":"+types[type]+";\r";
                }else{
                    code += "\t\tpublic var " + namesList[i] + ":int;\r";
                }
            }
            code += "\t}\r";
            code += "}\r";
            return code;
        }
        /// <summary>
        /// Builds a JSON object of data rows keyed by id. titleMap maps each field name in row 1 to
        /// its column index. It stops at the first empty name and skips the column named "référence
        /// ". Dictionary.Add throws if a name appears twice.
        /// </summary>
        private static string toJSON(string txt)
        {
            string[] strList = txt.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            int i;
            var titleMap = new Dictionary<string, int>();
            // Trim strips whitespace from both ends of the whole line, including the trailing tab
            // that .xls rows carry.
            string[] namesList = strList[1].Trim().Split('\t');
            for (i = 0; i < namesList.Length; i++)
            {
                if (namesList[i].Length==0)
                {
                    break;
                }
                if(namesList[i]=="référence "){
                    continue;
                }
                titleMap.Add(namesList[i], i);
            }

            string[] typesList = strList[2].Trim().Split('\t');

            var root = new Hashtable();
            // Data rows start at row 3.
            for (i =3; i < strList.Length; i++)
            {
               
                string[] colums = strList[i].Split('\t');
                // A row is skipped when its first cell is blank, when it has a single cell, or
                // when its first cell starts with # or ;. The blank test runs first, so reading
                // the first character is never out of range. The empty piece after the final \r\n
                // is skipped the same way.
                if(colums[0].Trim().Length<=0 || colums.Length<=1 || colums[0][0]=='#' || colums[0][0] == ';'){
                    continue;
                }
                
                var row = new Hashtable();
                foreach (KeyValuePair<string, int> entry in titleMap)
                {
                    string type = typesList[entry.Value];
                    try
                    {
                        // A type such as int[] holds a comma-separated list, so 1,2,3 becomes an
                        // int array {1,2,3}. A bool element is false only for "0", and string
                        // elements are kept as split. Any other base type throws a plain
                        // Exception, which the catch below does not take.
                        if (type.IndexOf('[') > 0)
                        {
                            type = type.Substring(0, type.IndexOf('['));
                            switch (type)
                            {
                                case "double":
                                    string[] str = colums[entry.Value].Split(',');
                                    double[] doubleArry = new double[str.Length];
                                    for (int ii = 0; ii < doubleArry.Length; ii++)
                                    {
                                        doubleArry[ii] = double.Parse(str[ii]);
                                    }
                                    row.Add(entry.Key, doubleArry);
                                    break;
                                case "float":
                                    string[] str1 = colums[entry.Value].Split(',');
                                    float[] floatArry = new float[str1.Length];
                                    for (int iii = 0; iii < floatArry.Length; iii++)
                                    {
                                        floatArry[iii] = float.Parse(str1[iii]);
                                    }
                                    row.Add(entry.Key, floatArry);
                                    break;
                                case "int":
                                    string[] str2 = colums[entry.Value].Split(',');
                                    int[] intArry = new int[str2.Length];
                                    for (int iii = 0; iii < intArry.Length; iii++)
                                    {
                                        intArry[iii] = int.Parse(str2[iii]);
                                    }
                                    row.Add(entry.Key, intArry);
                                    break;
                                case "bool":
                                    string[] str3 = colums[entry.Value].Split(',');
                                    bool[] boolArry = new bool[str3.Length];
                                    for (int iii = 0; iii < boolArry.Length; iii++)
                                    {
                                        if(str3[iii]=="0"){
                                            boolArry[iii] = false;
                                        }else{
                                            boolArry[iii] = true;
                                        }
                                    }
                                    row.Add(entry.Key, boolArry);
                                    break;
                                case "string":
                                    string[] str4 = colums[entry.Value].Split(',');
                                    row.Add(entry.Key, str4);
                                    break;
                                default:
                                    throw new Exception("不支持。。。。枚举数组");
                            }
                        }
                        else
                        {
                            // An empty float cell, and an empty or single-space int cell, become
                            // 0. double has no such test, so an empty double cell raises
                            // FormatException. A bool is false only for "0", so an empty bool cell
                            // is true.
                            switch (type)
                            {
                                case "float":
                                    if(colums[entry.Value]==""){
                                        row.Add(entry.Key,0);
                                    }else{
                                        row.Add(entry.Key, float.Parse(colums[entry.Value]));
                                    }
                                    break;
                                case "double":
                                    row.Add(entry.Key, double.Parse(colums[entry.Value]));
                                    break;
                                case "int":
                                    if (colums[entry.Value]==""||colums[entry.Value]==" ")
                                    {
                                        row.Add(entry.Key, 0);
                                    }
                                    else
                                    {
                                        row.Add(entry.Key, int.Parse(colums[entry.Value]));
                                    }
                                    break;
                                case "bool":
                                    if (colums[entry.Value]=="0")
                                    {
                                        row.Add(entry.Key, false);
                                    }
                                    else
                                    {
                                        row.Add(entry.Key, true);
                                    }
                                    break;
                                case "string":
                                    row.Add(entry.Key, colums[entry.Value]);
                                    break;
                                default:
                                    throw new Exception("不支持。。。。枚举数组");
                            }
                        }
                    }
                    catch (FormatException)
                    {
                        // Only FormatException is handled here. It prints the type, the row's
                        // first two cells, and the column index and value, then leaves that field
                        // out of the row while the other fields are still parsed. Rows that reach
                        // this point have at least two cells, so colums[1] exists.
                        Console.WriteLine("该单元格不符合所需要类型格式："+type);
                        Console.WriteLine("所在行:" + colums[0] +" "+colums[1] );
                        Console.WriteLine("所在单元格:" + entry.Value + ">>>>>>>" + colums[entry.Value]);
                    }
                }
                // A row is keyed by its parsed id when the id field was set, and otherwise by the
                // raw text of its first cell. A repeated key keeps the first row and prints a
                // warning, so of two rows with id 5 only the first remains. An id cell that failed
                // to parse falls back to the cell text.
                if (row.Contains("id"))
                {
                    if (root.ContainsKey(row["id"]))
                    {
                        Console.WriteLine("警告ID重复:" + row["id"]);
                    }
                    else
                    {
                        root.Add(row["id"], row);
                    }
                }
                else
                {
                    if (root.ContainsKey(colums[0]))
                    {
                        Console.WriteLine("警告ID重复:" + colums[0]);
                    }
                    else
                    {
                        root.Add(colums[0], row);
                    }
                }
            }

            // JSON.Encode writes the Hashtable as an object whose property names are the keys as
            // text, each holding that row's fields.
            return JSON.Encode(root);
        }
    }
}
