using System;

namespace Boomlagoon.JSON
{
    /// <summary>
    /// The JavaScript value types.
    /// </summary>
    public enum JSONValueType
    {
        /// <summary>
        /// A UTF-8 string value.
        /// </summary>
        String = 0,
        /// <summary>
        /// Any double or integer number.
        /// </summary>
        Number = 1,
        /// <summary>
        /// A JSON object.
        /// </summary>
        Object = 2,
        /// <summary>
        /// An array; That is an ordered collection of
        /// JSON values.
        /// </summary>
        Array = 3,
        /// <summary>
        /// A boolean value.
        /// </summary>
        Boolean = 4,
        /// <summary>
        /// A null value.
        /// </summary>
        Null = 5
    }
}
