/*
 * Builds a leave-request workflow in a fresh SQLite file and runs two requests through it,
 * printing each step. Each request is a leave row, and an instance is started for that row's key,
 * so the line conditions are tested against that row. The first request is submitted task by task
 * until no next task remains. The second is rejected at its begin task, and the lists, states and
 * log are printed around these steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using calsaVio.WorkFlow.Entity;
using FL.Bussiness;
using FL.DBModule.Sys;
using WF = calsaVio.WorkFlow.Bussiness.WorkFlow;

// 请假流程：begin 按天数分到 manager(<=3) 或 hr(>3)，两者都到 done
BaseBussnies.ConnectionString = "Data Source=" + Path.GetTempFileName();
var wf = WF.Instance;
// Writes one row with its values in the table's column order, each as quoted text, so a days value
// of 2 is sent as '2'.
void Row(string table, params object[] values) => wf.GetDataBySqlComm("insert into " + table + " values('" + string.Join("','", values) + "')");
// The schema script must sit beside the executable. The leave table is appended to the same batch
// and is the business table the flow reads.
wf.GetDataBySqlComm(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "WorkFlow.sql")) + "create table leave (id text, days int, reason text);");
Guid ann = Guid.NewGuid(), bob = Guid.NewGuid(), flow = Guid.NewGuid(), begin = Guid.NewGuid(), manager = Guid.NewGuid(), hr = Guid.NewGuid(), done = Guid.NewGuid();
Row("SysUser", ann, "Ann", "ann");
Row("SysUser", bob, "Bob", "bob");
// The two last values name the business table and its key column, from which an instance's record
// is read.
Row("t_wf_workflow", flow, "Leave", "leave", "id");
Row("t_wf_worktask", begin, flow, "begin", "start");
Row("t_wf_worktask", manager, flow, "manager", "task");
Row("t_wf_worktask", hr, flow, "hr", "task");
Row("t_wf_worktask", done, flow, "done", "state");
// Conditions refer to columns of the leave row: 2 days takes the manager line and 10 days the hr
// line, while the empty conditions join both to done.
Row("t_wf_contenction_line", Guid.NewGuid(), flow, begin, manager, "days<=3");
Row("t_wf_contenction_line", Guid.NewGuid(), flow, begin, hr, "days>3");
Row("t_wf_contenction_line", Guid.NewGuid(), flow, manager, done, "");
Row("t_wf_contenction_line", Guid.NewGuid(), flow, hr, done, "");
Row("t_wf_worktask_operation", Guid.NewGuid(), begin, ann);
Row("t_wf_worktask_operation", Guid.NewGuid(), manager, bob);
Row("t_wf_worktask_operation", Guid.NewGuid(), hr, ann);
Row("t_wf_worktask_operation", Guid.NewGuid(), hr, bob);
Row("t_wf_worktask_operation", Guid.NewGuid(), done, ann);
var instances = new List<t_wf_workflow_instance>();
foreach (var (days, reason) in new[] { (2, "cold"), (10, "trip") })
{
    Guid key = Guid.NewGuid();
    Row("leave", key, days, reason);
    wf.StartWorkFlow(flow, Guid.Empty, key, ann);
    var instance = wf.GetEntityByCondition<t_wf_workflow_instance>("workflow_data_key_value='" + key + "'");
    instances.Add(instance);
    var record = wf.GetWorkflowData(instance.id).DT.Rows[0];
    Console.WriteLine(instance.code + " " + instance.caption + ": current " + wf.GetCurrentTask(instance).caption
        + ", next " + wf.GetNextTask(instance.id).caption + "; " + record["days"] + " days, " + record["reason"]);
}
void Lists()
{
    foreach (var user in wf.GetEntitys<SysUser>("1=1"))
        Console.WriteLine("  " + user.name + ": can start " + string.Join(",", wf.GetCanStartList(user.id).Select(w => w.caption))
            + "; to do " + string.Join(",", wf.GetToDoList(user.id).Select(i => i.code))
            + "; submitted last " + string.Join(",", wf.GetNeedToDoList(user.id).Select(i => i.code)));
}
Lists();
var first = instances[0];
// For the 2-day request, next is manager, operated by Bob, who submits; next is done, operated by
// Ann, and after her submit no next task is returned, so the loop stops.
for (var next = wf.GetNextTask(first.id); next != null; next = wf.GetNextTask(first.id))
{
    var user = wf.GetOperationUser(first.id)[0];
    Console.WriteLine(first.code + ": next " + next.caption + " by " + wf.GetNextTaskAuditors(first.id) + "; " + user.name + " submits");
    wf.SubmitWorkFlowTask("task", flow, next.id, Guid.Parse(first.workflow_data_key_value), user.id);
}
// The rejected request was never submitted, so its only task instance is the begin one.
var second = wf.GetEntityByCondition<t_wf_worktask_instance>("workflow_instance_id='" + instances[1].id + "'");
Console.WriteLine(instances[1].code + ": next by " + wf.GetNextTaskAuditors(instances[1].id) + "; Bob rejects");
wf.RejectWorkFlowInstance(second.id, bob);
// Instances are read again because the listed objects predate the submits and the reject.
foreach (var instance in instances.Select(i => wf.GetEntityById<t_wf_workflow_instance>(i.id)))
    Console.WriteLine(instance.code + ": current " + wf.GetCurrentTask(instance).caption + ", ended " + (instance.end_time >= instance.start_time));
Lists();
Console.WriteLine("log:");
foreach (var log in wf.GetEntitys<t_wf_workflow_log>("1=1"))
    Console.WriteLine("  " + log.action + " " + wf.GetTask(log.worktask_id).caption + " by " + wf.GetEntityById<SysUser>(log.add_user).name);
