using System;
using System.Data.Common;

namespace Renmera.Common
{
    public static class DbUtils
    {
        /// <summary>
        /// Adds a named parameter to the command; a null value is sent as DBNull.
        /// </summary>
        public static void AddParameter(this DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
