namespace NorvaDor.API
{
    /// <summary>
    /// Delegué de callback qui permet de gérer les résultats de fonction avec un callback sans paramètres
    /// </summary>
    public delegate void ResponseFunction();
}
