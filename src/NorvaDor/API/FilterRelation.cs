/*
 * Eighteen serializable relation kinds with no explicit numbers, so each member's integer is its
 * declared position and reordering members changes their values.
 */
using System;

namespace NorvaDor.API
{
    [Serializable]
    public enum FilterRelation
    {
        EQUAL,
        NOT_EQUAL,
        NULL,
        NOT_NULL,
        LIKE,
        _LIKE,
        LIKE_,
        IN,
        NOT_IN,
        UPPER,
        LOWER,
        UPPER_EQUAL,
        LOWER_EQUAL,
        FREELIKE,
        BETWEEN,
        LIKE_CONCAT_COMMA,
        NOT_FREELIKE,
        NOT_LIKE_CONCAT_COMMA
    }
}
