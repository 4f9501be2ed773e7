// Stand-in for ExcelDataReader 2.x (namespace Excel), which no registry serves any more:
// only the members XlsToJSON.cs calls, handing the reading on to ExcelDataReader 3.6.0.
using System.Data;
using System.IO;
using System.Text;

namespace Excel
{
    /// <summary>
    /// ExcelDataReader 2.x's IExcelDataReader is also an IDataReader, with Read, Name, IsValid,
    /// Close and an AsDataSet overload; this stub declares only the parameterless AsDataSet.
    /// </summary>
    public interface IExcelDataReader
    {
        DataSet AsDataSet();
    }

    public static class ExcelReaderFactory
    {
        static ExcelReaderFactory()
        {
            //ExcelDataReader 3 在 .NET 上需要代码页编码(1252等)
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static IExcelDataReader CreateBinaryReader(Stream stream)
        {
            return new Reader(ExcelDataReader.ExcelReaderFactory.CreateBinaryReader(stream));
        }

        public static IExcelDataReader CreateOpenXmlReader(Stream stream)
        {
            return new Reader(ExcelDataReader.ExcelReaderFactory.CreateOpenXmlReader(stream));
        }

        private class Reader : IExcelDataReader
        {
            private readonly ExcelDataReader.IExcelDataReader reader;

            public Reader(ExcelDataReader.IExcelDataReader reader)
            {
                this.reader = reader;
            }

            //每个工作表一个DataTable, 每行一个DataRow(含表头行), 空单元格为DBNull
            public DataSet AsDataSet()
            {
                DataSet result = new DataSet();
                do
                {
                    DataTable table = result.Tables.Add(reader.Name);
                    for (int j = 0; j < reader.FieldCount; j++)
                    {
                        table.Columns.Add(null, typeof(object));
                    }
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        for (int j = 0; j < values.Length; j++)
                        {
                            values[j] = reader.GetValue(j);
                        }
                        table.Rows.Add(values);
                    }
                } while (reader.NextResult());
                return result;
            }
        }
    }
}
