using UnityEngine;
using System.Collections;
using System;
using UnityEngine.Networking;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using NorvaDor.MimeTypes;
using System.Security.Cryptography;
using NorvaDor.Utilities;
using System.Linq;
using System.Net;

namespace NorvaDor.API
{
    /// <summary>
    /// Class qui permet le dialogue, la recuperation, et l'envoie de données au serveur
    /// </summary>
    public static class Rest
    {
        #region Publics
        /// <summary>
        /// Fonction de récuperation des données en Get, avec les fonctions a lancer en cas d'erreur ou bien de succés
        /// Cette fonction permet aussi d'ajouter des paramètres si sa a été défini côté serveur, ils seront ajouté dans ce format : "nomDuFichier?key=valeur&key=valeur..."
        /// </summary>
        public static IEnumerator Get(string URI, ResponseFunctionString successFunction, ResponseFunctionString errorFunction, Dictionary<string, object> parameters = null, string userAPIToken = "")
        {
            // The query string is appended before signing, but the signature is computed from the
            // parameter values themselves, not from the URL text.
            string url = basePath + URI;
            if (parameters != null)
            {
                url += "?";
                url += QueryStringBuilder.BuildQueryString(parameters, "&");
            }
            using UnityWebRequest www = UnityWebRequest.Get(url);
            if (userAPIToken.Length != 0)
            {
                // The header is only sent when a token is given; without one the request goes out
                // unsigned.
                www.SetRequestHeader("Authorization", GenerateAuthorizationKey(userAPIToken, parameters));
            }

            yield return www.SendWebRequest();

            // Both failure kinds go to errorFunction with the response body, which is empty on a
            // network error.
            if (www.isNetworkError || www.isHttpError)
            {
                errorFunction(www.downloadHandler.text);
            }
            else
            {
                successFunction(www.downloadHandler.text);
            }
        }

        public static IEnumerator DownloadAndSave(string URI, string savePath, ResponseFunctionString successFunction, ResponseFunctionString errorFunction, Dictionary<string, object> parameters = null, string userAPIToken = "")
        {
            string url = basePath + URI;
            if (parameters != null)
            {
                url += "?";
                url += QueryStringBuilder.BuildQueryString(parameters, "&");
            }
            using UnityWebRequest www = UnityWebRequest.Get(url);
            if (userAPIToken.Length != 0)
            {
                www.SetRequestHeader("Authorization", GenerateAuthorizationKey(userAPIToken, parameters));
            }
            // A buffer handler keeps the whole reply in memory so its raw bytes can be written to
            // disk afterwards.
            www.downloadHandler = new DownloadHandlerBuffer();
            yield return www.SendWebRequest();

            if (www.isNetworkError || www.isHttpError)
            {
                errorFunction(www.downloadHandler.text);
            }
            else
            {
                // An existing file is never overwritten; a free numbered name is picked instead,
                // so "report.pdf" becomes "report(1).pdf", then "report(2).pdf".
                if (File.Exists(savePath))
                {
                    // The extension of the file name alone, empty when it has none; only that
                    // trailing text is cut off.
                    string ext = Path.GetExtension(savePath);
                    string substitute = savePath.Substring(0, savePath.Length - ext.Length);
                    
                    int count = 1;
                    // Counting starts at 1 and stops at the first number with no file.
                    while(File.Exists(substitute + "(" + count + ")" + ext))
                    {
                        count++;
                    }

                    savePath = substitute + "(" + count + ")" + ext;
                }

                // The bytes are written before successFunction runs, so the callback can rely on
                // the file being present. A failed write goes to errorFunction instead.
                try
                {
                    File.WriteAllBytes(savePath, www.downloadHandler.data);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Debug.Log("Error " + e.GetType().Name);
                    errorFunction("Error " + e.GetType().Name);
                    yield break;
                }
                successFunction(www.downloadHandler.text);
            }
        }

        /// <summary>
        /// Fonction de sauvegarde des données en Post, avec les fonctions a lancer en cas d'erreur ou bien de succés
        /// Cette fonction permet aussi d'ajouter des paramètres si sa a été défini côté serveur
        /// </summary>
        public static IEnumerator Post(string URI, ResponseFunctionString successFunction, ResponseFunctionString errorFunction, Dictionary<string, object> parameters, string userAPIToken, List<string> fileKeys = null)
        {
            string url = basePath + URI;

            WWWForm form = new WWWForm();
            // Parameters are flattened into key and value pairs before being added as form fields.
            List<KeyValuePair<string, object>> paramsPairs = QueryStringBuilder.BuildQueryList(parameters, "&");

            bool stop = false;
            foreach (var kvp in paramsPairs)
            {
                // With no fileKeys, every value is sent as a text field through ToString, so a
                // null value throws here.
                if (fileKeys == null)
                {
                    form.AddField(kvp.Key, kvp.Value.ToString());
                }
                else
                {
                    if (fileKeys.Contains(kvp.Key))
                    {
                        try
                        {
                            // For a file key, the value is taken as a local path and the file's
                            // bytes are uploaded in its place.
                            AddFileToForm(form, kvp.Key, kvp.Value.ToString());
                        }
                        catch (IOException)
                        {
                            Debug.Log("Error IOException");
                            errorFunction("Error IOException");
                            stop = true;
                        }
                        // The file entry is removed from the caller's dictionary so the path is
                        // left out of the signature; the caller's parameters are changed by this
                        // call.
                        parameters.Remove(kvp.Key);
                    }
                    else
                    {
                        form.AddField(kvp.Key, kvp.Value.ToString());
                    }
                }
            }

            // On a read failure the error callback has already run and nothing is sent.
            if (stop)
            {
                yield break;
            }
            using UnityWebRequest www = UnityWebRequest.Post(url, form);
            // Unlike Get, POST always sends the signature, so a token is expected.
            www.SetRequestHeader("Authorization", GenerateAuthorizationKey(userAPIToken, parameters));
            www.downloadHandler = new DownloadHandlerBuffer();
            yield return www.SendWebRequest();
            
            if (www.isNetworkError || www.isHttpError)
            {
                errorFunction(www.downloadHandler.text);
            }
            else
            {
                successFunction(www.downloadHandler.text);
            }
        }

        /// <summary>
        /// Fonction de suppression des données en Delete, avec les fonctions a lancer en cas d'erreur ou bien de succés
        /// Cette fonction permet aussi d'ajouter des paramètres si sa a été défini côté serveur
        /// </summary>
        public static IEnumerator Delete(string URI, string idToDelete, ResponseFunctionString successFunction, ResponseFunctionString errorFunction, Dictionary<string, object> parameters, string userAPIToken)
        {
            // The id goes into the path unescaped.
            string url = basePath + URI + "/" + idToDelete;
            
            using UnityWebRequest www = new UnityWebRequest(url, "DELETE");
            www.SetRequestHeader("Authorization", GenerateAuthorizationKey(userAPIToken, parameters));
            WWWForm form = new WWWForm();

            List<KeyValuePair<string, object>> paramsPairs = QueryStringBuilder.BuildQueryList(parameters, "&");

            foreach (var kvp in paramsPairs)
            {
                form.AddField(kvp.Key, kvp.Value.ToString());
            }

            // The form fields are sent raw as the DELETE body, since UnityWebRequest's DELETE has
            // no form helper.
            www.uploadHandler = new UploadHandlerRaw(form.data);
            www.downloadHandler = new DownloadHandlerBuffer();
            yield return www.SendWebRequest();

            if (www.isNetworkError || www.isHttpError)
            {
                errorFunction(www.downloadHandler.text);
            }
            else
            {
                successFunction(www.downloadHandler.text);
            }
        }

        /// <summary>
        /// Fonction de modification des données en Put, avec les fonctions a lancer en cas d'erreur ou bien de succés
        /// Cette fonction permet aussi d'ajouter des paramètres si sa a été défini côté serveur
        /// </summary>
        public static IEnumerator Put(string URI, string idToPut, ResponseFunctionString successFunction, ResponseFunctionString errorFunction, Dictionary<string, object> parameters, string userAPIToken, List<string> fileKeys = null)
        {
            string url = "";
            // An empty id targets the collection URI itself.
            if (idToPut != "")
            {
                url = basePath + URI + "/" + idToPut;
            }
            else
            {
                url = basePath + URI;
            }
            WWWForm form = new WWWForm();
            List<KeyValuePair<string, object>> paramsPairs = QueryStringBuilder.BuildQueryList(parameters, "&");

            foreach (var kvp in paramsPairs)
            {
                if (fileKeys == null)
                {
                    form.AddField(kvp.Key, kvp.Value.ToString());
                }
                else
                {
                    if (fileKeys.Contains(kvp.Key))
                    {
                        // A read failure here is not caught and stops the coroutine before any
                        // callback runs.
                        AddFileToForm(form, kvp.Key, kvp.Value.ToString());
                        // As in Post, the path is left out of the signature.
                        parameters.Remove(kvp.Key);
                    }
                    else
                    {
                        form.AddField(kvp.Key, kvp.Value.ToString());
                    }
                }
            }
            using UnityWebRequest www = UnityWebRequest.Put(url, form.data);
            // A "filters" parameter switches the body to url-encoded; any other body is labelled as
            // the form built it: url-encoded without files, multipart with its boundary with them.
            if (parameters.ContainsKey("filters"))
            {
                www.SetRequestHeader("Content-type", "application/x-www-form-urlencoded");
            }
            else
            {
                www.SetRequestHeader("Content-type", form.headers["Content-Type"]);
            }
            // The signature uses the parameters left once the file keys are removed, as in Post.
            www.SetRequestHeader("Authorization", GenerateAuthorizationKey(userAPIToken, parameters));
            
            www.downloadHandler = new DownloadHandlerBuffer();
            yield return www.SendWebRequest();

            if (www.isNetworkError || www.isHttpError)
            {
                errorFunction(www.downloadHandler.text);
            }
            else
            {
                successFunction(www.downloadHandler.text);
            }
        }

        public static void AddFileToForm(WWWForm form, string fieldName, string filePath)
        {
            Debug.Log(filePath);
            string normalizedPath = filePath.Replace(@"\", "/");
            // Backslashes are turned into slashes first so the file name is found for Windows and
            // Unix paths alike.
            string fileName = normalizedPath.Substring(normalizedPath.LastIndexOf("/") + 1);
            form.AddBinaryData(fieldName, File.ReadAllBytes(filePath), fileName, MimeTypeMap.GetMimeType(filePath));
        }
        #endregion

        /// <summary>
        /// Fonction de generation de la clé d'autorisation
        /// </summary>
        private static string GenerateAuthorizationKey(string userAPIToken, Dictionary<string, object> parameters)
        {
            // The signed text is every parameter value in key order, joined with "+", then the
            // token; the leading "+" is dropped, so {b:"2", a:"1"} with token "t" signs "1+2+t".
            string text = ExtractValuesForKey(parameters);
            text += "+" + userAPIToken;
            // With no parameters the text is "+token", and this leaves just the token.
            text = text.Substring(1, text.Length - 1);
            Encoding encoding = Encoding.UTF8;
            // encodage public key
            byte[] bytes_publicKey = encoding.GetBytes(publicKey);

            byte[] hash;
            // Client and server must agree on the hash type and key; the hex digest is lowercased.
            if (sha256)
                hash = new HMACSHA256(bytes_publicKey).ComputeHash(encoding.GetBytes(text));
            else
                hash = new HMACSHA512(bytes_publicKey).ComputeHash(encoding.GetBytes(text));

            return Util.ByteToString(hash).ToLower();
        }

        /// <summary>
        /// Fonction de tri et d'extraction récusive des parameters contenus dans un dictionnaire
        /// </summary>
        private static string ExtractValuesForKey(object parameters)
        {
            string value = "";
            if (parameters == null)
            {
                return value;
            }
            if (parameters.GetType() == typeof(Dictionary<string, object>))
            {
                // Keys are sorted so the signature does not depend on dictionary insertion order.
                parameters = (parameters as Dictionary<string, object>).OrderBy((parameter) => parameter.Key).ToDictionary((keyItem) => keyItem.Key, (valueItem) => valueItem.Value);
                foreach (KeyValuePair<string, object> keyValuePair in parameters as Dictionary<string, object>)
                {
                    // Types are matched exactly; any other value, such as a long or bool, goes to
                    // the recursive call and adds nothing unless it is a collection or string. A
                    // null value throws.
                    if (keyValuePair.Value.GetType() == typeof(string))
                    {
                        value += "+" + keyValuePair.Value;
                    }
                    else if (keyValuePair.Value.GetType() == typeof(double))
                    {
                        // Numbers use ToString with the current culture, so decimal separators
                        // must match the server's expectations.
                        value += "+" + keyValuePair.Value.ToString();
                    }
                    else if (keyValuePair.Value.GetType() == typeof(float))
                    {
                        value += "+" + keyValuePair.Value.ToString();
                    }
                    else if (keyValuePair.Value.GetType() == typeof(int))
                    {
                        value += "+" + keyValuePair.Value.ToString();
                    }
                    else if (keyValuePair.Value.GetType() == typeof(UInt16))
                    {
                        value += "+" + keyValuePair.Value.ToString();
                    }
                    else
                    {
                        value += ExtractValuesForKey(keyValuePair.Value);
                    }
                }
            }
            else if (parameters.GetType() == typeof(string[]))
            {
                foreach (string valueArray in parameters as string[])
                {
                    value += "+" + valueArray;
                }
            }
            else if (parameters.GetType() == typeof(List<object>))
            {
                value += ExtractValuesForKey((parameters as List<object>).ToArray());
            }
            else if (parameters.GetType() == typeof(object[]))
            {
                foreach (object objValue in parameters as object[])
                {
                    value += ExtractValuesForKey(objValue);
                }
            }
            else if (parameters.GetType() == typeof(string))
            {
                value += "+" + parameters;
            }
            return value;
        }

        private readonly static string publicKey = "YOUR_PUBLIC_KEY";
        private readonly static bool sha256 = false;
        private static string basePath = "https://www.backend.example/APIREST/";
    }
}
