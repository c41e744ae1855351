/*
 * xUnit tests for the WorkFlow singleton against the leave flow built in the constructor. xUnit
 * creates a new class instance per test, so each test gets new ids and, through the static
 * ConnectionString, its own temporary SQLite file, even though all tests share WF.Instance. The
 * helpers re-read instances by the leave key on each call, so assertions see stored state rather
 * than stale objects.
 */
using System;
using System.IO;
using System.Linq;
using calsaVio.WorkFlow.Entity;
using FL.Bussiness;
using FL.Common;
using Xunit;
using WF = calsaVio.WorkFlow.Bussiness.WorkFlow;

public class WorkFlowTests
{
    readonly WF wf = WF.Instance;
    readonly Guid ann = Guid.NewGuid(), bob = Guid.NewGuid(), flow = Guid.NewGuid(), begin = Guid.NewGuid(),
        manager = Guid.NewGuid(), hr = Guid.NewGuid(), done = Guid.NewGuid(), shortLeave = Guid.NewGuid(), longLeave = Guid.NewGuid();

    // 请假流程：begin 按天数分到 manager(<=3) 或 hr(>3)，两者都到 done
    public WorkFlowTests()
    {
        // Each test points the shared singleton at a new empty file through this static.
        BaseBussnies.ConnectionString = "Data Source=" + Path.GetTempFileName();
        // WorkFlow.sql is read relative to the working directory, unlike the example, which uses
        // the base directory.
        wf.GetDataBySqlComm(File.ReadAllText("WorkFlow.sql") + "create table leave (id text, days int);");
        Row("SysUser", ann, "Ann", "ann");
        Row("SysUser", bob, "Bob", "bob");
        Row("leave", shortLeave, 2);
        Row("leave", longLeave, 5);
        Row("t_wf_workflow", flow, "Leave", "leave", "id");
        Row("t_wf_worktask", begin, flow, "begin", "start");
        Row("t_wf_worktask", manager, flow, "manager", "task");
        Row("t_wf_worktask", hr, flow, "hr", "task");
        Row("t_wf_worktask", done, flow, "done", "state");
        Row("t_wf_contenction_line", Guid.NewGuid(), flow, begin, manager, "days<=3");
        Row("t_wf_contenction_line", Guid.NewGuid(), flow, begin, hr, "days>3");
        Row("t_wf_contenction_line", Guid.NewGuid(), flow, manager, done, "");
        Row("t_wf_contenction_line", Guid.NewGuid(), flow, hr, done, "");
        Row("t_wf_worktask_operation", Guid.NewGuid(), begin, ann);
        Row("t_wf_worktask_operation", Guid.NewGuid(), manager, bob);
        Row("t_wf_worktask_operation", Guid.NewGuid(), hr, ann);
        Row("t_wf_worktask_operation", Guid.NewGuid(), hr, bob);
        Row("t_wf_worktask_operation", Guid.NewGuid(), done, ann);
    }

    /// <summary>
    /// Values go in column order as quoted text; SQLite's integer affinity on days stores '5' as an
    /// integer.
    /// </summary>
    void Row(string table, params object[] values)
    {
        wf.GetDataBySqlComm("insert into " + table + " values('" + string.Join("','", values) + "')");
    }

    t_wf_workflow_instance Instance(Guid key)
    {
        return wf.GetEntityByCondition<t_wf_workflow_instance>("workflow_data_key_value='" + key + "'");
    }

    /// <summary>
    /// Returns the first task-instance row of the instance; callers use it while only the begin
    /// task's row exists.
    /// </summary>
    t_wf_worktask_instance FirstTask(Guid key)
    {
        return wf.GetEntityByCondition<t_wf_worktask_instance>("workflow_instance_id='" + Instance(key).id + "'");
    }

    /// <summary>
    /// Both reads fetch the row afresh, so the check reflects the latest stored times.
    /// </summary>
    bool Running(Guid key)
    {
        return Instance(key).end_time < Instance(key).start_time;
    }

    [Fact]
    public void StartLandsOnBeginTaskWithDailyCodeAndCaption()
    {
        // Both starts share the day's counter, so their codes are 0001 and 0002 in call order; the
        // submit with type start and an empty task starts the second instance with Bob as
        // submitter.
        wf.StartWorkFlow(flow, Guid.Empty, shortLeave, ann);
        wf.SubmitWorkFlowTask("start", flow, Guid.Empty, longLeave, bob);

        var first = Instance(shortLeave);
        string day = DateTime.Now.ToString("yyyyMMdd");
        Assert.Equal(day + "0001", first.code);
        Assert.Equal(day + "0002", Instance(longLeave).code);
        Assert.StartsWith("Leave_Ann_ann_", first.caption);
        Assert.True(Running(shortLeave));
        Assert.Equal(begin, wf.GetCurrentTask(first.id).id);
        var task = FirstTask(shortLeave);
        Assert.Equal(begin, task.task_id);
        Assert.Equal(ann, task.add_user);
        Assert.Equal("Ann", wf.GetTaskSubmiter(task).name);
        Assert.Equal(bob, wf.GetTastSubmitUserID(Instance(longLeave).id));
    }

    [Fact]
    public void StartForUnknownUserThrows()
    {
        Assert.Throws<ErrorException>(() => wf.start(flow, begin, shortLeave, Guid.NewGuid()));
    }

    [Fact]
    public void NextTaskFollowsTheLinesAndTheRecordsOwnConditions()
    {
        wf.start(flow, Guid.Empty, shortLeave, ann);
        wf.start(flow, Guid.Empty, longLeave, ann);
        var shortId = Instance(shortLeave).id;
        var longId = Instance(longLeave).id;
        Assert.Equal(manager, wf.GetNextTask(shortId).id);
        Assert.Equal(hr, wf.GetNextTask(longId).id);
        var task = FirstTask(longLeave);
        // The overload taking a task instance routes from its task_id. The edits below stay in
        // memory and change only that id: manager leads to done, and done has no outgoing line, so
        // null.
        Assert.Equal(hr, wf.GetNextTask(task).id);

        task.task_id = manager;
        Assert.Equal(done, wf.GetNextTask(task).id);
        task.task_id = done;
        Assert.Null(wf.GetNextTask(task));
    }

    [Fact]
    public void WorkflowDataAndConditionReadTheInstancesRecord()
    {
        wf.start(flow, Guid.Empty, longLeave, ann);
        var id = Instance(longLeave).id;
        var data = wf.GetWorkflowData(id);
        Assert.Equal("leave", data.TableName);
        // days comes back as a long, since SQLite returns integers as 64-bit values.
        Assert.Equal(5L, data.DT.Rows[0]["days"]);
        Assert.True(wf.IifSatisfyCondition(id, "days>3"));
        Assert.False(wf.IifSatisfyCondition(id, "days<=3"));
    }

    [Fact]
    public void SubmitMovesTheCurrentTaskAndTheLastSubmitEndsTheInstance()
    {
        wf.start(flow, Guid.Empty, shortLeave, ann);
        // Submitting with the manager task id moves current_task_id there and records Bob on a new
        // task instance.
        wf.SubmitWorkFlowTask("task", flow, manager, shortLeave, bob);
        Assert.Equal(manager, Instance(shortLeave).current_task_id);
        Assert.Equal(bob, wf.GetEntityByCondition<t_wf_worktask_instance>("task_id='" + manager + "'").add_user);
        Assert.True(Running(shortLeave));

        // Submitting the state task done ends the instance; the log then holds one start and two
        // submits, in that order.
        wf.SubmitWorkFlowTask("state", flow, done, shortLeave, ann);
        Assert.Equal(done, Instance(shortLeave).current_task_id);
        Assert.False(Running(shortLeave));
        Assert.Equal(new[] { "start", "submit", "submit" }, wf.GetEntitys<t_wf_workflow_log>("1=1").Select(l => l.action));
    }

    [Fact]
    public void CancelAndRejectEndTheInstanceAndLogTheirAction()
    {
        wf.start(flow, Guid.Empty, shortLeave, ann);
        wf.start(flow, Guid.Empty, longLeave, ann);
        // Cancel and reject take a task-instance id, not an instance id.
        wf.CaneclWorkFlowInstance(FirstTask(shortLeave).id, ann);
        wf.RejectWorkFlowInstance(FirstTask(longLeave).id, bob);

        Assert.False(Running(shortLeave));
        Assert.False(Running(longLeave));
        Assert.Equal(ann, wf.GetEntityByCondition<t_wf_workflow_log>("action='cancel'").add_user);
        var reject = wf.GetEntityByCondition<t_wf_workflow_log>("action='reject'");
        Assert.Equal(bob, reject.add_user);
        Assert.Equal(begin, reject.worktask_id);
    }

    [Fact]
    public void OperationUsersAreTheOperatorsOfTheNextTask()
    {
        wf.start(flow, Guid.Empty, longLeave, ann);
        var id = Instance(longLeave).id;
        // The 5-day record's next task is hr, which both users operate, and the auditors string
        // joins their names with commas.
        Assert.Equal(new[] { "Ann", "Bob" }, wf.GetOperationUser(id).Select(u => u.name).OrderBy(n => n));
        Assert.Equal("Ann,Bob", wf.GetNextTaskAuditors(id));

        wf.SubmitWorkFlowTask("state", flow, done, longLeave, ann);
        // At done no next task exists, so the operator list is empty and the auditors string is
        // empty, not null.
        Assert.Empty(wf.GetOperationUser(id));
        Assert.Equal("", wf.GetNextTaskAuditors(id));
    }

    [Fact]
    public void ListsFollowTheUsersTasksAndDropEndedInstances()
    {
        wf.start(flow, Guid.Empty, shortLeave, ann);
        wf.start(flow, Guid.Empty, longLeave, ann);
        Assert.Equal(flow, Assert.Single(wf.GetCanStartList(ann)).id);
        Assert.Empty(wf.GetCanStartList(bob));
        // Bob operates the next task of both instances (manager and hr), but Ann only that of the
        // long one (hr). Both were started by Ann, so she has two in the submitted-last list.
        Assert.Equal(2, wf.GetToDoList(bob).Count);
        Assert.Equal(Instance(longLeave).id, Assert.Single(wf.GetToDoList(ann)).id);
        Assert.Equal(2, wf.GetNeedToDoList(ann).Count);
        Assert.Empty(wf.GetNeedToDoList(bob));

        wf.SubmitWorkFlowTask("task", flow, manager, shortLeave, bob);
        wf.RejectWorkFlowInstance(FirstTask(longLeave).id, ann);
        var shortId = Instance(shortLeave).id;
        // After Bob submits manager, the short one awaits done, which Ann operates, and Bob is its
        // last submitter; the rejected long one has ended and drops out of every list.
        Assert.Equal(shortId, Assert.Single(wf.GetToDoList(ann)).id);
        Assert.Empty(wf.GetToDoList(bob));
        Assert.Equal(shortId, Assert.Single(wf.GetNeedToDoList(bob)).id);
        Assert.Empty(wf.GetNeedToDoList(ann));
    }
}
