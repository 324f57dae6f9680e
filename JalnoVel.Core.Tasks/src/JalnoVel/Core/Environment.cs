/*
 * Per-message environment data: a connection string and an application domain name.
 */
using System;

namespace JalnoVel.Core
{
    public class Environment
    {
        public string ConnectionString { get; set; }

        public string ApplicationDomain { get; set; }
    }
}
