using System;
using System.Collections.Generic;

namespace CodeTitans.JSon
{
    /// <summary>
    /// IJSonObject Interface class - implements basic operations on JSON object.
    /// </summary>
    public interface IJSonObject
    {
        #region GetValue methods
        //---------------------------------------------------------------------
        // Convert value to/from various data types

        /// <summary>
        /// Converts current object value to string
        /// </summary>
        string StringValue { get; }

        /// <summary>
        /// Converts current object value to int
        /// </summary>
        int Int32Value { get; }

        /// <summary>
        /// Converts current object value to uint
        /// </summary>
        uint UInt32Value { get; }

        /// <summary>
        /// Converts current object value to long
        /// </summary>
        long Int64Value { get; }
        
        /// <summary>
        /// Converts current object value to ulong
        /// </summary>
        ulong UInt64Value { get; }

        /// <summary>
        /// Converts current object value to float
        /// </summary>
        float SingleValue { get; }

        /// <summary>
        /// Converts current object value to double
        /// </summary>
        double DoubleValue { get; }

        /// <summary>
        /// Converts current object value to datetime
        /// </summary>
        DateTime DateTimeValue { get; }

        /// <summary>
        /// Converts current object value to TimeSpan
        /// </summary>
        TimeSpan TimeSpanValue { get; }

        /// <summary>
        /// Converts current object value to bool
        /// </summary>
        bool BooleanValue { get; }

        /// <summary>
        /// Converts current object value to Guid
        /// </summary>
        Guid GuidValue { get; }

        #endregion GetValue methods

        #region Common methods and properties

        //---------------------------------------------------------------------
        // Common methods and properties

        /// <summary>
        /// Returns TRUE if current object value represents null
        /// </summary>
        bool IsNull { get; }

        /// <summary>
        /// Returns TRUE if the current object type is BOOLEAN and value is TRUE.
        /// Otherwise returns FALSE.
        /// </summary>
        bool IsTrue { get; }
        
        /// <summary>
        /// Returns TRUE if the current object type is BOOLEAN and value is FALSE.
        /// Otherwise returns FALSE.
        /// </summary>
        bool IsFalse { get; }

        /// <summary>
        /// Returns TRUE if object supports enumeration/collection. 
        /// Otherwise returns FALSE.
        /// </summary>
        bool IsEnumerable { get; }

        /// <summary>
        /// Converts value back to its native object form.
        /// Basically boxes value and returns native object such a string, int, bool, etc. 
        /// </summary>
        object ObjectValue { get; }

        /// <summary>
        /// Converts current JSON object value to specified type.
        /// </summary>
        /// <param name="type">Destination data type</param>
        /// <returns>Returns value converted to specified type</returns>
        object ToValue(Type type);

        /// <summary>
        /// Converts current JSON object to specified type. 
        /// </summary>
        /// <typeparam name="T">Destination type.</typeparam>
        /// <returns>Returns converted value</returns>
        T ToObjectValue<T>();

        #endregion Common methods and properties

        #region Array methods and properties
		//---------------------------------------------------------------------
		// Array methods and properties

		/// <summary>
		/// Returns length of the array
		/// </summary>
        int Length { get; }

        /// <summary>
        /// Provides access to array member by its ordinal position (index)
        /// </summary>
        IJSonObject this[int index] { get; }

        /// <summary>
        /// Provides enumeration of array items. 
        /// </summary>
        IEnumerable<IJSonObject> ArrayItems { get; }

        #endregion Array methods and properties

		#region Object Members
		//---------------------------------------------------------------------
		// Object methods and properties

		/// <summary>
		/// Returns number of members (pairs member/value)
		/// </summary>
        int Count { get; }

        /// <summary>
        /// Returns a member's value specified by a 'name'.
        /// </summary>
        IJSonObject this[string name] { get; }

        /// <summary>
        /// Returns a member's value specified by a 'name'. 
        /// If value for the specified member is not found, defaultValue is returned.
        /// </summary>
        IJSonObject this[string name, IJSonObject defaultValue] { get; }

        /// <summary>
        /// Returns a member's value specified by a 'name'.
        /// If value for the specified name is not found, default value is returned.
        /// </summary>
        IJSonObject this[string name, string defaultValue] { get; }

        /// <summary>
        /// Returns a member's value specified by a 'name'.
        /// If value for the specified name is not found, default value is returned.
        /// </summary>
        IJSonObject this[string name, string defaultValue, bool asJSonSerializedObject] { get; }


        /// <summary>
        /// Returns a member's value specified by a 'name'.
        /// If value for the specified name is not found, default value is returned.
        /// </summary>
        IJSonObject this[string name, int defaultValue] { get; }

        /// <summary>
        /// Returns a member's value specified by a 'name'.
        /// If value for the specified name is not found, default value is returned.
        /// </summary>
        IJSonObject this[string name, long defaultValue] { get; }

        /// <summary>
        /// Returns a member's value specified by a 'name'.
        /// If value for the specified name is not found, default value is returned.
        /// </summary>
        IJSonObject this[string name, float defaultValue] { get; }

        /// <summary>
        /// Returns a member's value specified by a 'name'.
        /// If value for the specified name is not found, default value is returned.
        /// </summary>
        IJSonObject this[string name, double defaultValue] { get; }

        /// <summary>
        /// Returns a member's value specified by a 'name'.
        /// If value for the specified name is not found, default value is returned.
        /// </summary>
        IJSonObject this[string name, DateTime defaultValue] { get; }

        /// <summary>
        /// Returns a member's value specified by a 'name'.
        /// If value for the specified name is not found, default value is returned.
        /// </summary>
        IJSonObject this[string name, TimeSpan defaultValue] { get; }

        /// <summary>
        /// Returns a member's value specified by a 'name'.
        /// If value for the specified name is not found, default value is returned.
        /// </summary>
        IJSonObject this[string name, Guid defaultValue] { get; }

        /// <summary>
        /// Returns a member's value specified by a 'name'.
        /// If value for the specified name is not found, default value is returned.
        /// </summary>
        IJSonObject this[string name, bool defaultValue] { get; }

        /// <summary>
        /// /returns TRUE if the specified member name exists, returns FALSE otherwise
        /// </summary>
        /// <param name="name">Member's name</param>
        /// <returns></returns>
        bool Contains(string name);

        /// <summary>
        /// Returns a collection of member's names
        /// </summary>
        ICollection<String> Names { get; }

        /// <summary>
        /// Provides enumeration of object's items. 
        /// </summary>
        IEnumerable<KeyValuePair<String, IJSonObject>> ObjectItems { get; }

        #endregion Object Members
    }
}
