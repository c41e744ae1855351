using System;
using System.IO;
using calsaVio.WorkFlow.Entity;
using FL.Bussiness;
using WF = calsaVio.WorkFlow.Bussiness.WorkFlow;

// 请假流程：begin 按天数分到 manager(<=3) 或 hr(>3)，两者都到 done
BaseBussnies.ConnectionString = "Data Source=" + Path.GetTempFileName();
var wf = WF.Instance;
void Row(string table, params object[] values) => wf.GetDataBySqlComm("insert into " + table + " values('" + string.Join("','", values) + "')");
wf.GetDataBySqlComm(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "WorkFlow.sql")) + "create table leave (id text, days int, reason text);");
Guid ann = Guid.NewGuid(), bob = Guid.NewGuid(), flow = Guid.NewGuid(), begin = Guid.NewGuid(), manager = Guid.NewGuid(), hr = Guid.NewGuid(), done = Guid.NewGuid();
Row("SysUser", ann, "Ann", "ann");
Row("SysUser", bob, "Bob", "bob");
Row("t_wf_workflow", flow, "Leave", "leave", "id");
Row("t_wf_worktask", begin, flow, "begin", "start");
Row("t_wf_worktask", manager, flow, "manager", "task");
Row("t_wf_worktask", hr, flow, "hr", "task");
Row("t_wf_worktask", done, flow, "done", "state");
Row("t_wf_contenction_line", Guid.NewGuid(), flow, begin, manager, "days<=3");
Row("t_wf_contenction_line", Guid.NewGuid(), flow, begin, hr, "days>3");
Row("t_wf_contenction_line", Guid.NewGuid(), flow, manager, done, "");
Row("t_wf_contenction_line", Guid.NewGuid(), flow, hr, done, "");
foreach (var (days, reason) in new[] { (2, "cold"), (10, "trip") })
{
    Guid key = Guid.NewGuid();
    Row("leave", key, days, reason);
    wf.StartWorkFlow(flow, Guid.Empty, key, ann);
    var instance = wf.GetEntityByCondition<t_wf_workflow_instance>("workflow_data_key_value='" + key + "'");
    var record = wf.GetWorkflowData(instance.id).DT.Rows[0];
    Console.WriteLine(instance.code + " " + instance.caption + ": current " + wf.GetCurrentTask(instance).caption
        + ", next " + wf.GetNextTask(instance.id).caption + "; " + record["days"] + " days, " + record["reason"]);
}
