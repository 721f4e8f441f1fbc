using System.Collections.Generic;
using NorvaDor.API;
using UnityEngine;

namespace NorvaDor {
    /// <summary>
    /// Signs the user in to the server and keeps what the reply gives: the user object and its API
    /// token. The email and token are saved per database, under the keys UserUIController reads.
    /// </summary>
    public class UserController : MonoBehaviour {

        public class UserToken {
            public string user_api_token;
        }

        public string databaseName = "";

        public Dictionary<string, string> userDictionary;

        public UserToken authentification;

        /// <summary>
        /// The parameters that every signed request starts with.
        /// </summary>
        public Dictionary<string, object> GenerateDefaultParameters () {
            return new Dictionary<string, object> {
                { "database", databaseName },
                { "user_email", userDictionary["user_email"] }
            };
        }

        public void Authentification (string mail, string password, ResponseFunction success, ResponseFunction error) {
            Dictionary<string, object> fields = new Dictionary<string, object> {
                { "database", databaseName },
                { "user_email", mail },
                { "password", password }
            };

            StartCoroutine (Rest.Post (
                "user/authentification",
                (string json) => {
                    SetUser (json);
                    PlayerPrefs.SetString ("user_email" + databaseName, mail);
                    PlayerPrefs.SetString ("user_api_token" + databaseName, authentification.user_api_token);
                    success ();
                },
                (string jsonError) => {
                    Debug.Log (jsonError);
                    error ();
                },
                fields,
                ""
            ));
        }

        /// <summary>
        /// Checks the saved token with the server, signed with the saved email.
        /// </summary>
        public void VerifyUserToken (ResponseFunction success, ResponseFunction error) {
            Dictionary<string, object> fields = new Dictionary<string, object> {
                { "database", databaseName },
                { "user_email", PlayerPrefs.GetString ("user_email" + databaseName) }
            };

            StartCoroutine (Rest.Get (
                "user/me",
                (string json) => {
                    SetUser (json);
                    success ();
                },
                (string jsonError) => {
                    Debug.Log (jsonError);
                    error ();
                },
                fields,
                PlayerPrefs.GetString ("user_api_token" + databaseName)
            ));
        }

        private void SetUser (string json) {
            userDictionary = RestUtilities.GetObjectFromDatas<Dictionary<string, string>> (json);
            authentification = RestUtilities.GetObjectFromDatas<UserToken> (json);
        }
    }
}
