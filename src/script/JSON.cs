/*
 * Turns JSON text into plain .NET collections. Decode parses the text, parses it again when the
 * result is itself a string, and passes it to mydecode, which works recursively: objects become
 * Hashtables, arrays become ArrayLists, wrapped values are unwrapped, and date-shaped strings
 * become DateTime.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;

namespace XLS2csv
{
    public class JSON
    {

        public static object Decode(string json)
        {
            // Null or empty input returns an empty string and never reaches the parser.
            if (string.IsNullOrEmpty(json))
            {
                return "";
            }
            object obj = JsonConvert.DeserializeObject(json);
            // A string result means the JSON held encoded JSON text, so that text is parsed a
            // second time.
            if (obj != null && obj.GetType() == typeof(string))
            {
                obj = JsonConvert.DeserializeObject(obj.ToString());
            }
            return mydecode(obj);
        }

        public static object Decode(string str,Type type)
        {
            return JsonConvert.DeserializeObject(str,type);
        }

        public static string Encode(object o)
        {
            return JsonConvert.SerializeObject(o);
        }

        private static object mydecode(object obj)
        {

            if (obj == null)
            {
                return null;
        }

            if (obj.GetType() == typeof(string))
            {
                string str = obj.ToString();


                // Matches the 19-character form with '-' at index 4, 'T' at index 10 and ':' at
                // index 13; other strings are returned unchanged.
                if (str.Length == 19 && str[10] == 'T' && str[4] == '-' && str[13] == ':')
                {
                    obj = Convert.ToDateTime(obj);
                }

                return obj;
            }

            if (obj is JObject)
            {
                Hashtable objs = new Hashtable();
                JObject jobj = obj as JObject;
                foreach (KeyValuePair<string,JToken> kv in jobj){
                    objs[kv.Key] = mydecode(kv.Value);
                }
                obj = objs;
                return obj;
            }

            if (obj is IList)
            {
                ArrayList list = new ArrayList();
                // Elements are copied into a new ArrayList and replaced there, so the source list
                // is not rewritten.
                list.AddRange((obj as IList));
                for (int i = 0, m = list.Count; i < m; i++)
                {
                    list[i] = mydecode(list[i]);
                }
                obj = list;
                return obj;
            }
            // A JValue's raw value goes through mydecode again, so strings inside objects and
            // arrays also get the date check.
            if (typeof(JValue) == obj.GetType()) {
                JValue jv = (JValue)obj;
                obj = mydecode(jv.Value);
            }
            return obj;
        }


    }

}
