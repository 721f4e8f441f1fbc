using UnityEngine;

namespace NorvaDor.API
{
    /// <summary>
    /// Delegué de callback qui permet de gérer les résultats de fonction avec un callback avec les paramètre User
    /// </summary>
    public delegate void ResponseFunctionUser(User user);
}
