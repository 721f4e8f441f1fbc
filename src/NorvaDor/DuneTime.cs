/*
 * Estimates the server's clock: ServerTime asks the server once, signed with the user's default
 * parameters and token, and records the game time when the reply came. GetCurrentDateToString adds
 * the seconds since then, or gives the local clock while no reply has succeeded.
 */
using System;
using System.Collections;
using System.Globalization;
using NorvaDor.API;
using UnityEngine;

namespace NorvaDor {
    /// <summary>
    /// The server's clock, used for the lock dates. Until the server has answered, the local clock.
    /// </summary>
    public class DuneTime : MonoBehaviour {

        private const string format = "yyyy-MM-dd HH:mm:ss";

        private DateTime serverTime;

        private float receivedAt;

        private bool received = false;

        public IEnumerator ServerTime () {
            UserController userController = GetComponent<UserController> ();

            yield return Rest.Get (
                "tool/time",
                (string json) => {
                    serverTime = DateTime.ParseExact (RestUtilities.GetObjectFromDatas<string> (json), format, CultureInfo.InvariantCulture);
                    receivedAt = Time.time;
                    received = true;
                },
                (string jsonError) => {
                    Debug.Log (jsonError);
                },
                userController.GenerateDefaultParameters (),
                userController.authentification.user_api_token
            );
        }

        public string GetCurrentDateToString () {
            // Example: the server said 12:00:00 at Time.time 10; at Time.time 25.5 the result ends
            // in 12:00:15, because the format drops fractions of a second.
            DateTime now = received ? serverTime.AddSeconds (Time.time - receivedAt) : DateTime.Now;
            return now.ToString (format, CultureInfo.InvariantCulture);
        }
    }
}
