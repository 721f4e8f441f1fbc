namespace NorvaDor.API
{
    /// <summary>
    /// Delegué de callback qui permet de gérer les résultats de fonction avec un callback avec les paramètre int
    /// </summary>
    public delegate void ResponseFunctionInt(int responseInt);
}
