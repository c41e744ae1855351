// Stand-in for the FL framework's FL.Common, FL.DBModule and FL.DBModule.Sys types that WorkFlow.cs uses.
using System;
using System.Data;

namespace FL.Common
{
    public class ErrorException : Exception
    {
        public ErrorException(Exception ex) : base(ex.Message, ex) { }

        public ErrorException(Exception ex, Guid user_id) : base(ex.Message, ex) { }
    }
}

namespace FL.DBModule
{
    public class DataTableBaseEntity
    {
        public string TableName { get; set; }
        public DataTable DT { get; private set; }

        public void CreateDT(DataTable dt)
        {
            DT = dt;
        }
    }
}

namespace FL.DBModule.Sys
{
    public class SysUser
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public string username { get; set; }
    }
}
