using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace NorvaDor.API
{
    public static class RestUtilities
    {
        #region Publics
        /// <summary>
        /// Fonction qui transforme un Json en Liste T
        /// </summary>
        public static List<T> GetObjectsFromDatas<T>(string json)
        {
            // Replies are expected to wrap their payload in a "datas" list; a reply without one
            // gives null.
            Data<T> data = JsonConvert.DeserializeObject<Data<T>>(json);

            return data.datas;
        }

        /// <summary>
        /// Fonction qui transforme un Json en objet T
        /// </summary>
        public static T GetObjectFromDatas<T>(string json, int index = 0)
        {
            Data<T> data = JsonConvert.DeserializeObject<Data<T>>(json);
            // An out-of-range index, or a reply with no datas list, gives default(T) instead of
            // throwing.
            if (data.datas != null && data.datas.Count > index)
            {
                return data.datas[index];
            }
            else
            {
                return default(T);
            }
        }
        
        /// <summary>
        /// Fonction qui transforme un Json en objet T
        /// </summary>
        public static T GetObjectFromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Fonction qui transforme un Json en Error
        /// </summary>
        public static Error GetError(string json)
        {
            Data<Dictionary<string, string>> data = JsonConvert.DeserializeObject<Data<Dictionary<string, string>>>(json);

            string errorInfo = "";
            // With no error object, an empty string is deserialized, which gives null.
            if (data.error != null)
            {
                errorInfo = JsonConvert.SerializeObject(data.error, Formatting.Indented);
            }

            return JsonConvert.DeserializeObject<Error>(errorInfo);
        }
        
        public static string FromStringArrayToJson(string[] values)
        {
            string jsonArray = "[";
            foreach (var value in values)
            {
                // Each value is quoted and escaped as a JSON string.
                jsonArray += JsonConvert.ToString(value) + ",";
            }
            // Drops the last comma; an empty array has none, and gives "[]".
            if (values.Length > 0)
                jsonArray = jsonArray.Substring(0, jsonArray.Length - 1);
            jsonArray += "]";
            return jsonArray;
        }
        
        public static bool ExistsInIds(string ids, string toFind)
        {
            // Wrapping both sides in commas matches whole ids only, so "1" is not found in
            // "12,13".
            ids = "," + ids + ",";
            int occur = ids.IndexOf("," + toFind + ",");

            return occur != -1;
        }

        public static string RemoveFromListOfIds(string listOfIds, string idToRemove)
        {
            List<string> stringToList = new List<string>(listOfIds.Split(','));

            // Only the first matching entry is removed.
            stringToList.Remove(idToRemove);

            string result = "";
            foreach (string id in stringToList)
            {
                result += id + ",";
            }
            if (result.Length > 0)
                result = result.Substring(0, result.Length - 1); // Enlève le dernier caractere

            return result;
        }
        
        /// <summary>
        /// Concatène une liste de chaine de caractère contenant des ids et supprime les doublons
        /// </summary>
        /// <param name="listOfIds">Liste des chaines de caractères d'ids</param>
        /// <returns>Le résultat de la concaténation</returns>
        public static string ConcatListOfIds(List<string> listOfIds)
        {
            List<string> list = new List<string>();
            foreach (var element in listOfIds)
            {
                list.AddRange(element.Split(','));
            }
            // Empty entries from stray or doubled commas are dropped before duplicates are
            // removed.
            list.RemoveAll((id) => { return id.Length == 0; });
            // Distinct keeps the first appearance, so the order of first sight is preserved.
            list = list.Distinct().ToList();
            string result = "";
            foreach (var element in list)
            {
                result += element + ",";
            }
            if (result.Length > 0)
                result = result.Substring(0, result.Length - 1); // Enlève le dernier caractere

            return result;
        }
        
        /// <summary>
        /// Concatène une liste de chaine de caractère contenant des ids et supprime les doublons
        /// </summary>
        /// <param name="listOfIds">Liste des chaines de caractères d'ids</param>
        /// <returns>Le résultat de la concaténation</returns>
        public static int[] ConcatListOfIdsToInt(List<string> listOfIds)
        {
            List<string> list = new List<string>();
            foreach (var element in listOfIds)
            {
                list.AddRange(element.Split(','));
            }
            list.RemoveAll((id) => { return id.Length == 0; });
            list = list.Distinct().ToList();
            int[] result = new int[list.Count];
            for (int i = 0; i < result.Length; i++)
            {
                // A non-numeric id throws a FormatException.
                result[i] = int.Parse(list[i]);
            }
            
            return result;
        }

        public static string AddEntryInJson(string json, string key, string value)
        {
            if (json.Length == 0)
            {
                Dictionary<string, string> entries = new Dictionary<string, string>();
                entries.Add(key, value);
                json = JsonConvert.SerializeObject(entries);
            }
            else
            {
                Dictionary<string, string> entries = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                // A key already in the object gets the new value.
                entries[key] = value;
                json = JsonConvert.SerializeObject(entries);
            }
            return json;
        }

        public static string RemoveEntryInJson(string json, string key)
        {
            if (json.Length == 0)
            {
                json = JsonConvert.SerializeObject(new Dictionary<string, string>());
            }
            else
            {
                Dictionary<string, string> entries = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                // Removing an absent key is ignored.
                entries.Remove(key);
                json = JsonConvert.SerializeObject(entries);
            }
            return json;
        }

        public static int[] FromStringArrayInt(string ids)
        {
            List<int> result = new List<int>();
            foreach (var id in ids.Split(','))
            {
                if (id.Length > 0)
                {
                    result.Add(int.Parse(id));
                }
            }
            return result.ToArray();
        }
        #endregion
    }
}
