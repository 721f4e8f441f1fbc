/*
 * OR and AND as a serializable enum; OR is 0, AND is 1.
 */
using System;

namespace NorvaDor.API
{
    [Serializable]
    public enum FilterOperator
    {
        OR,
        AND
    }
}
