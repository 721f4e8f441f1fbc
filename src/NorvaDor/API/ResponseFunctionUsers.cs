using System.Collections.Generic;

namespace NorvaDor.API
{
    /// <summary>
    /// Delegué de callback qui permet de gérer les résultats de fonction avec un callback avec les paramètre List[User]
    /// </summary>
    public delegate void ResponseFunctionUsers(List<User> users);
}
