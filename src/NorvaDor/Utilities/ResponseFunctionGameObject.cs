using UnityEngine;

namespace NorvaDor.Utilities
{
    /// <summary>
    /// Delegué de callback qui permet de gérer les résultats de fonction avec un callback avec les paramètre GameObject
    /// </summary>
    public delegate void ResponseFunctionGameObject(GameObject responseGameObject);
}
