using System;
using System.Data;

namespace ElveTec.DBManager
{
    /// <summary>
    /// Class to store the paramter name, value and its type.
    /// </summary>
    /// <remarks>
    /// USAGE:
    /// Object to store the stored procedure parameter names, values, and their data types. 
    /// Should be used with AbstractDBManager.ExecuteNonQuery() methods.
    /// </remarks>
    public class ParamList
    {
        #region private fields

        /// <summary>
        /// Field to store Parameter Name
        /// </summary>
        private readonly string _parameterName;
        /// <summary>
        /// Field to store DataType
        /// </summary>
        private readonly System.Data.DbType _dataType;
        /// <summary>
        /// Field to store Value
        /// </summary>
        private object _value;
        #endregion

        #region ctors

        /// <summary>
        /// Initializes a new instance of the <see cref="ParamList"/> class.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="dataType">Data Type of Parameter</param>
        public ParamList(string parameterName, System.Data.DbType dataType)
        {
            _parameterName = parameterName;
            _dataType = dataType;
            // Parameters start as input; set Direction to Output or InputOutput before the call so
            // ExecuteNonQuery copies the value back after the call.
            Direction = System.Data.ParameterDirection.Input;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParamList"/> class.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="value">Value of the parameter.</param>
        public ParamList(string parameterName, object value)
        {
            // The value can be any object, including null; it is passed to the provider unchanged,
            // except a DateTime.MinValue when the type is DateTime.
            _parameterName = parameterName;
            // Without an explicit type the value is sent as AnsiString, so numbers and dates
            // passed here are typed as strings unless the provider converts them.
            _dataType = System.Data.DbType.AnsiString;
            _value = value;
            Direction = System.Data.ParameterDirection.Input;
        }
        #endregion

        #region public properties

        /// <summary>
        /// Gets the name of the parameter.
        /// </summary>
        /// <value>The name of the parameter.</value>
        public string ParameterName
        {
            get
            {
                return _parameterName;
            }
        }

        /// <summary>
        /// Gets the type of the data.
        /// </summary>
        /// <value>The type of the data.</value>
        public System.Data.DbType DataType
        {
            get
            {
                return _dataType;
            }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public object Value
        {
            get
            {
                return _value;
            }
            // Writable so output and input-output values can be filled in after a non-query call.
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        /// <value>The direction.</value>
        public System.Data.ParameterDirection Direction { get; set; }
        #endregion
    }
}
