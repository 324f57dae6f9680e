/*
 * Settings for the MySQL tasks: exactly one of CommandText or StoredProcedureName must be set,
 * with optional named string parameters for the procedure.
 */
using System.Collections.Generic;

namespace JalnoVel.Core.Tasks
{
    internal class MySqlConfiguration
    {
        public string ConnectionString { get; set; }

        public string CommandText { get; set; }

        public string StoredProcedureName { get; set; }

        public List<StoredProcedureParameter> StoredProcedureParamaters { get; set; }
    }

    internal class StoredProcedureParameter
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
