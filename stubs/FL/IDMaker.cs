// Stand-in for the FL framework's FL.Bussiness.IDMaker: a daily counter kept in the table t_sys_sequence.
using System;

namespace FL.Bussiness
{
    public static class IDMaker
    {
        /// <summary>type "date": prefix + yyyyMMdd + a 4-digit number that starts at 0001 each day for that name + suffix.</summary>
        public static string GetSequenceStr(string name, string type, string prefix, string suffix)
        {
            string day = DateTime.Now.ToString("yyyyMMdd");
            var dt = new BaseBussnies().GetDataBySqlComm("insert into t_sys_sequence values('" + name + day
                + "',1) on conflict(name) do update set value=value+1 returning value");
            return prefix + day + Convert.ToInt32(dt.Rows[0][0]).ToString("0000") + suffix;
        }
    }
}
