using UnityEngine;

namespace NorvaDor.API
{
    /// <summary>
    /// Delegué de callback qui permet de gérer les résultats de fonction avec un callback avec les paramètre string
    /// </summary>
    public delegate void ResponseFunctionString(string responseText);
}
