/*
 * Runs a table-driven approval workflow: it opens workflow instances, records each task
 * submission, routes an instance to its next task along connection lines, and closes the instance
 * when no next task remains. An instance counts as open while its end_time is earlier than its
 * start_time: start writes end_time as 1900-01-01, and EndWorkFlowInstance later stamps the
 * current time. submit finds the open instance by workflow id and business key, inserts a
 * task-instance row, moves current_task_id, then asks GetNextTask whether anything follows. The
 * query and list methods read the same tables and views to show current and next tasks, their
 * operators, and to-do lists. Every state change is logged through WriteWorkflowLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FL.Bussiness;
using FL.DBModule;
using FL.DBModule.Sys;
using calsaVio.WorkFlow.Entity;
using FL.Common;

namespace calsaVio.WorkFlow.Bussiness
{
    /// <summary>
    /// Builds all of its SQL filters by joining Guid values into quoted strings and passes them to
    /// the inherited BaseBussnies query and persistence helpers.
    /// </summary>
    public class WorkFlow : BaseBussnies
    {
        /// <summary>
        /// A single shared object that callers can reach without constructing their own. Because
        /// Update takes no argument and works from the inherited entity field, all calls made
        /// through it share that field.
        /// </summary>
        public static WorkFlow Instance = new WorkFlow();
        #region 工作流的启动提交

        /// <summary>
        /// 启动工作流
        /// </summary>

        public void StartWorkFlow(Guid workflow_id, Guid task_id, Guid key_value, Guid user_id)
        {
            // Delegates to start. The bool result is dropped, and any failure reaches the caller
            // as an ErrorException.
            start(workflow_id, task_id, key_value, user_id);
        }

        /// <summary>
        /// 提交工作流任务
        /// </summary>
        /// <param name="task_type"></param>
        /// <param name="workflow_id"></param>
        /// <param name="task_id"></param>
        /// <param name="key_value"></param>
        /// <param name="user_id"></param>
        /// <param name="workflow_data_table">工作流业务数据表，对应t_wf_worktask_instance_audit_history表workflow_data_id</param>
        public void SubmitWorkFlowTask(string task_type, Guid workflow_id, Guid task_id, Guid key_value, Guid user_id, string workflow_data_table = "")
        {
            // "start" opens a new instance, while "task" and "state" both advance an existing one
            // through submit. Any other value, including null, does nothing and raises no error.
            switch (task_type)
            {
                case "start":
                    start(workflow_id, task_id, key_value, user_id);
                    break;
                case "task":
                    submit(workflow_id, task_id, key_value, user_id);
                    break;
                case "state":
                    submit(workflow_id, task_id, key_value, user_id);
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region 工作流的撤回、否决等动作

        public void CaneclWorkFlowInstance(Guid worktask_instance_id, Guid user_id)
        {
            // Cancel and reject both just close the instance. They differ only in the action text
            // written to the workflow log.
            EndWorkFlowInstance("cancel", worktask_instance_id, user_id);
        }

        public void RejectWorkFlowInstance(Guid worktask_instance_id, Guid user_id)
        {
            EndWorkFlowInstance("reject", worktask_instance_id, user_id);
        }

        /// <summary>
        /// 结束工作任务实例所在的工作流实例，并记录动作日志
        /// </summary>
        /// <param name="action">日志动作</param>
        /// <param name="worktask_instance_id">工作任务实例Id</param>
        /// <param name="user_id">操作人ID</param>
        private void EndWorkFlowInstance(string action, Guid worktask_instance_id, Guid user_id)
        {
            try
            {
                // The instance is reached through the task-instance row, so worktask_instance_id
                // must name a row that already exists. In submit, the row is inserted before this
                // call for that reason.
                t_wf_worktask_instance task_instance = GetEntityById<t_wf_worktask_instance>(worktask_instance_id);
                t_wf_workflow_instance wf_instance = GetEntityById<t_wf_workflow_instance>(task_instance.workflow_instance_id);
                // Setting end_time to now makes end_time no longer earlier than start_time, so
                // every query filtered on end_time<start_time stops treating this instance as
                // open.
                wf_instance.end_time = DateTime.Now;
                // Update has no parameter, so the record to save is handed over through the
                // inherited entity field just before the call.
                entity = wf_instance;
                Update();
                WriteWorkflowLog(action, task_instance.task_id, user_id);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing row that causes a null dereference above, is
                // rethrown wrapped with the acting user's id.
                throw new ErrorException(ex, user_id);
            }
        }


        #endregion

        #region 工作流信息处理

        /// <summary>
        /// 获取工作流的启动任务
        /// </summary>
        /// <param name="workflow_id"></param>
        /// <returns></returns>
        public t_wf_worktask GetBeginTask(Guid workflow_id)
        {
            // Picks a single worktask of type 'start' for the workflow. What happens when there
            // are several or none depends on GetEntityByCondition.
            return this.GetEntityByCondition<t_wf_worktask>("workflow_id='" + workflow_id.ToString() + "' and [type]='start'");
        }

        /// <summary>
        /// 启动一个工作流
        /// </summary>
        /// <param name="workflow_id">工作流ID</param>
        /// <param name="task_id">工作流任务ID</param>
        /// <param name="key_value">工作流被操作实体的ID</param>
        /// <param name="user_id">启动人ID</param>
        public bool start(Guid workflow_id, Guid task_id, Guid key_value, Guid user_id)
        {
            try
            {
                // An empty task_id means the caller did not pick a task, so the workflow's start
                // task is used instead.
                if (task_id == Guid.Empty)
                {
                    task_id = GetBeginTask(workflow_id).id;
                }

                Guid workflow_instance_id = Guid.NewGuid();
                Guid workTaskInstanceID = Guid.NewGuid();
                t_wf_workflow_instance wf_instance = new t_wf_workflow_instance();
                wf_instance.add_user = user_id;
                wf_instance.add_time = DateTime.Now;
                wf_instance.id = workflow_instance_id;
                wf_instance.workflow_id = workflow_id;
                wf_instance.workflow_data_key_value = key_value.ToString();
                // The human-readable instance code comes from the "workflow_instance_no" sequence
                // using the "date" mode of IDMaker.
                wf_instance.code = FL.Bussiness.IDMaker.GetSequenceStr("workflow_instance_no", "date", "", "");
                wf_instance.caption = CreateCaption(workflow_id, user_id, wf_instance.add_time);
                wf_instance.current_task_id = task_id;
                wf_instance.start_time = DateTime.Now;
                // The 1900-01-01 sentinel keeps end_time below start_time. This is the marker that
                // submit, GetToDoList and GetNeedToDoList use to find open instances.
                wf_instance.end_time = Convert.ToDateTime("1900-01-01");

                // The instance row is inserted before the task-instance row that points to it
                // through workflow_instance_id.
                Insert(wf_instance);
                t_wf_worktask_instance workTaskInstance = new t_wf_worktask_instance();
                workTaskInstance.id = workTaskInstanceID;
                workTaskInstance.task_id = task_id;
                workTaskInstance.workflow_instance_id = workflow_instance_id;
                workTaskInstance.add_user = user_id;
                workTaskInstance.add_time = DateTime.Now;
                Insert(workTaskInstance);
                // The log records the task the instance starts at, not the new instance id.
                WriteWorkflowLog("start", task_id, user_id);

                // Failures never produce false. Either the method returns true or it throws
                // ErrorException.
                return true;
            }
            catch (Exception ex)
            {
                throw new ErrorException(ex, user_id);
            }
        }

        /// <summary>
        /// 提交一个工作流任务，没有下一个任务时结束工作流实例
        /// </summary>
        /// <param name="workflow_id">工作流ID</param>
        /// <param name="task_id">提交的工作流任务ID</param>
        /// <param name="key_value">工作流被操作实体的ID</param>
        /// <param name="user_id">提交人ID</param>
        public bool submit(Guid workflow_id, Guid task_id, Guid key_value, Guid user_id)
        {
            try
            {
                // Finds the still-open instance for this workflow and business key. If none is
                // open, wf_instance is null and the next lines throw, which the catch turns into
                // an ErrorException.
                t_wf_workflow_instance wf_instance = GetEntityByCondition<t_wf_workflow_instance>("workflow_id='" + workflow_id + "' and workflow_data_key_value='" + key_value + "' and end_time<start_time");
                Guid workTaskInstanceID = Guid.NewGuid();
                Insert(new t_wf_worktask_instance { id = workTaskInstanceID, task_id = task_id, workflow_instance_id = wf_instance.id, add_user = user_id, add_time = DateTime.Now });
                // current_task_id has to be moved before GetNextTask runs, because
                // GetNextTask(Guid) reads the instance view and follows the lines that start at
                // current_task_id.
                SetCurrentTask(wf_instance.id, task_id);
                if (GetNextTask(wf_instance.id) == null)
                {
                    // When no line leaves the submitted task, the instance is closed here.
                    // EndWorkFlowInstance writes the "submit" log itself, so only one log row is
                    // added on either branch.
                    EndWorkFlowInstance("submit", workTaskInstanceID, user_id);
                }
                else
                {
                    WriteWorkflowLog("submit", task_id, user_id);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw new ErrorException(ex, user_id);
            }
        }

        /// <summary>
        /// 创建工单的名称
        /// </summary>

        private string CreateCaption(Guid workflow_id, Guid user_id, DateTime time)
        {
            // Looks up the workflow's caption and the acting user's name and username from
            // v_wf_user_information. If either row is missing, a null dereference occurs.
            string w_caption = GetEntityByCondition<t_wf_workflow>("id='" + workflow_id + "'").caption;
            //登录用户姓名
            v_wf_user_information user = GetEntityByCondition<v_wf_user_information>("user_id='" + user_id + "'");
            // Joins the workflow caption, the user's name, the username and the time formatted
            // with the pattern yyyyMMddmmss, separated by underscores.
            return w_caption + "_" + user.name + "_" + user.username + "_" + time.ToString("yyyyMMddmmss");

        }


        /// <summary>
        /// 修改当前工作任务
        /// </summary>
        /// <param name="workflow_instance_id">工作流实例Id</param>
        /// <param name="current_task_id">下一个工作任务Id</param>
        private void SetCurrentTask(Guid workflow_instance_id, Guid current_task_id)
        {
            try
            {
                // Reloads the instance by id and changes only current_task_id. It uses the same
                // entity-then-Update pattern as EndWorkFlowInstance.
                t_wf_workflow_instance wf_instance = GetEntityById<t_wf_workflow_instance>(workflow_instance_id);
                wf_instance.current_task_id = current_task_id;
                entity = wf_instance;
                Update();
            }
            catch (Exception ex)
            {
                // Unlike the other wrappers, this one carries no user id.
                throw new ErrorException(ex);
            }
        }
        #endregion


        #region 工作流任务信息

        /// <summary>
        /// 获取提交者
        /// </summary>
        /// <param name="wk_instance"></param>
        /// <returns></returns>
        public SysUser GetTaskSubmiter(t_wf_worktask_instance wk_instance)
        {
            // Returns the user who started the task instance's workflow instance, not the user who
            // created this particular task instance.
            return GetTaskSubmiter(wk_instance.workflow_instance_id);
        }

        /// <summary>
        /// 获取任务的提交者
        /// </summary>
        /// <param name="wk_instance_id"></param>
        /// <returns></returns>
        public SysUser GetTaskSubmiter(Guid wk_instance_id)
        {

            v_t_wf_workflow_instance instance = this.GetEntityById<v_t_wf_workflow_instance>(wk_instance_id);
            // add_user on the instance view is whoever called start, so this is the initiator of
            // the instance.
            return GetEntityById<SysUser>(instance.add_user);
        }

        /// <summary>
        /// 获取工作流实例的提交任务者
        /// </summary>
        /// <param name="wk_instance_id"></param>
        /// <returns></returns>
        public Guid GetTastSubmitUserID(Guid wk_instance_id)
        {
            v_t_wf_workflow_instance instance = this.GetEntityById<v_t_wf_workflow_instance>(wk_instance_id);
            return instance.add_user;
        }

        /// <summary>
        /// 获取工作流实例的下一个任务的提交者
        /// </summary>
        /// <param name="wk_instance_id"></param>
        /// <returns></returns>
        public IList<SysUser> GetOperationUser(Guid wk_instance_id)
        {
            v_t_wf_workflow_instance instance = GetEntityById<v_t_wf_workflow_instance>(wk_instance_id);
            // Uses the instance view so that the next task is worked out from the instance's
            // current_task_id.
            t_wf_worktask next = GetNextTask(instance);
            if (next == null)
            {
                // A finished path yields an empty list rather than null, so callers such as
                // GetToDoList can call Any on the result directly.
                return new List<SysUser>();
            }
            // Operators are the users linked to the next task in t_wf_worktask_operation.
            return GetEntitys<SysUser>("id in (select user_id from t_wf_worktask_operation where worktask_id='" + next.id + "')");
        }

        /// <summary>
        /// 获取工作流任务
        /// </summary>
        /// <param name="task_id"></param>
        /// <returns></returns>
        public t_wf_worktask GetTask(Guid task_id)
        {
            return GetEntityById<t_wf_worktask>(task_id);
        }


        public t_wf_worktask GetCurrentTask(t_wf_workflow_instance wk_instance)
        {
            // Resolves the stored current_task_id into the full worktask row.
            return GetTask(wk_instance.current_task_id);
        }

        /// <summary>
        /// 获取当前workflow_instance的当前任务
        /// </summary>
        /// <param name="wk_instance_id"></param>
        /// <returns></returns>
        public t_wf_worktask GetCurrentTask(Guid wk_instance_id)
        {
            // Reads the instance table, not the view, and then takes its current task.
            return GetCurrentTask(GetEntityById<t_wf_workflow_instance>(wk_instance_id));
        }

        /// <summary>
        /// 获取工作流下一个任务信息
        /// </summary>
        /// <param name="task_instance"></param>
        /// <returns></returns>
        public t_wf_worktask GetNextTask(t_wf_worktask_instance task_instance)
        {
            // Unlike the view-based overload, this one routes from the task-instance's own
            // task_id, not from the instance's current task.
            v_t_wf_workflow_instance instance = GetEntityById<v_t_wf_workflow_instance>(task_instance.workflow_instance_id);
            IList<v_t_wf_contenction_line> lineList = GetEntitys<v_t_wf_contenction_line>(string.Format("workflow_id='{0}'", instance.workflow_id));

            if (lineList != null)
            {
                var nextLineList = lineList.Where(p => p.begin_worktask_id == task_instance.task_id).ToList();
                if (nextLineList.Count == 0)
                {
                    return null;
                }
                else if (nextLineList.Count == 1)
                {
                    // A single outgoing line is followed without evaluating its condition.
                    return GetEntityById<t_wf_worktask>(nextLineList[0].end_task_id);
                }
                else
                {
                    foreach (var item in nextLineList)
                    {
                        // Each line's condition is tested as SQL against the instance's business
                        // row, found by master_key equal to workflow_data_key_value. An empty
                        // condition becomes 1=1, which always matches.
                        string comm = string.Format("select count(*) from {0} where {2}='{3}' and ({1})", instance.master_table, string.IsNullOrEmpty(item.condition) ? "1=1" : item.condition, instance.master_key, instance.workflow_data_key_value);
                        var dt = GetDataBySqlComm(comm);
                        if (dt != null && dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0][0]) > 0)
                        {
                            // The first line in list order whose count is above zero wins. If none
                            // match, null is returned, which callers treat as having no next task.
                            return GetTask(item.end_task_id);
                        }
                    }
                    return null;
                }
            }
            else return null;
        }

        /// <summary>
        /// 获取工作流下一个任务信息
        /// </summary>
        /// <param name="workflow_instance"></param>
        /// <returns></returns>
        public t_wf_worktask GetNextTask(v_t_wf_workflow_instance workflow_instance)
        {
            Guid workflow_id = workflow_instance.workflow_id;//工作流ID
            //连接线
            IList<v_t_wf_contenction_line> lineList = GetEntitys<v_t_wf_contenction_line>(string.Format("workflow_id='{0}'", workflow_id));
            //下一个任务处理

            if (lineList != null)
            {
                // Only the connection lines that start at the instance's current task are
                // candidates.
                var nextLineList = lineList.Where(p => p.begin_worktask_id == workflow_instance.current_task_id).ToList();  //当前任务下一个连接线集合
                if (nextLineList.Count == 0)    //连接线等于0，返回空
                {
                    return null;
                }
                else if (nextLineList.Count == 1)   //连接线等于1，返回剩余任务之
                {
                    // With exactly one line, its end task is returned without checking its
                    // condition.
                    return GetEntityById<t_wf_worktask>(nextLineList[0].end_task_id);
                }
                else
                {
                    //迭代该实例表中对应的工作流ID的实例表，查询业务中是否有满足连接线的条件
                    foreach (var item in nextLineList)
                    {
                        // For example, suppose there are two lines, one with condition amount>1000
                        // and one with an empty condition, and the business row has amount 500.
                        // The first count is 0 and the second, run with 1=1, is 1, so the second
                        // line's end task is returned.
                        string comm = string.Format("select count(*) from {0} where {2}='{3}' and ({1})", workflow_instance.master_table, string.IsNullOrEmpty(item.condition) ? "1=1" : item.condition, workflow_instance.master_key, workflow_instance.workflow_data_key_value);
                        var dt = GetDataBySqlComm(comm);
                        if (dt != null && dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0][0]) > 0)
                        {
                            return GetTask(item.end_task_id);
                        }
                    }
                    // Every candidate line was tested and none matched its business row.
                    return null;
                }
            }
            else return null;
        }

        /// <summary>
        /// 获取工作流下一个任务信息
        /// </summary>
        /// <param name="workflow_instance_id"></param>
        /// <returns></returns>
        public t_wf_worktask GetNextTask(Guid workflow_instance_id)
        {
            //实例视图
            v_t_wf_workflow_instance v_wk_instance = GetEntityById<v_t_wf_workflow_instance>(workflow_instance_id);

            // This is the overload that submit and GetNextTaskAuditors route through.
            return GetNextTask(v_wk_instance);
        }


        #endregion

        #region 工作流任务处理

        /// <summary>
        /// 获取工作流实例对应的业务数据
        /// </summary>
        /// <param name="workflow_instance_id"></param>
        /// <returns></returns>
        public DataTableBaseEntity GetWorkflowData(Guid workflow_instance_id)
        {
            // The business data is read through the command built by the data view for this
            // instance.
            v_t_wf_workflow_instance_data v_instance = GetEntityById<v_t_wf_workflow_instance_data>(workflow_instance_id);
            var comm = v_instance.getDataCommand();
            DataTableBaseEntity upEntity = new DataTableBaseEntity();
            // TableName is set to the instance's master table before the rows are loaded.
            upEntity.TableName = v_instance.master_table;
            var dt = GetDataBySqlComm(comm);
            // No rows means null, not an empty entity, so callers must check for null.
            if (dt.Rows.Count > 0)
            {
                upEntity.CreateDT(dt);
                return upEntity;
            }
            else return null;
        }



        /// <summary>
        /// 判断该条该工作流是否满足条件
        /// </summary>
        /// <param name="workflow_instance_id"></param>
        /// <param name="condition"></param>
        /// <returns></returns>
        public bool IifSatisfyCondition(Guid workflow_instance_id, string condition)
        {
            //获取工作流实例数据
            v_t_wf_workflow_instance_data v_instance = GetEntityById<v_t_wf_workflow_instance_data>(workflow_instance_id);
            //获取业务查询语句
            var comm = v_instance.getDataCommand();
            //附加条件判断
            if (!string.IsNullOrEmpty(condition))
            {
                // The condition is appended with "and", so it narrows the filter that the data
                // command already carries.
                comm = comm + " and (" + condition + ")";
            }
            System.Data.DataTable dt = this.GetDataBySqlComm(comm);
            //条件验证，当返回数据为1条时，符合条件，否则验证不通过
            return dt.Rows.Count == 1;

        }

        /// <summary>
        /// Returns the names of the next task's operators joined by commas, or an empty string when
        /// no next task follows. Each name costs one extra SysUser lookup.
        /// </summary>
        public string GetNextTaskAuditors(Guid workflow_instance_id)
        {
            //操作实体
            v_t_wf_workflow_instance v_wk_instance = GetEntityById<v_t_wf_workflow_instance>(workflow_instance_id);
            //下一个任务信息
            t_wf_worktask worktask = GetNextTask(v_wk_instance);
            if (worktask == null)
            {
                return "";
            }
            //任务操作方式
            var taskoper = GetEntitys<t_wf_worktask_operation>("worktask_id='" + worktask.id + "'");
            return string.Join(",", taskoper.Select(p => GetEntityById<SysUser>(p.user_id).name));
        }


        #endregion

        #region 获取工作流待办列表
        /// <summary>
        /// 获取可发起的工作流（按流程类型分类）
        /// </summary>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public IList<t_wf_workflow> GetCanStartList(Guid user_id)
        {
            // Returns workflows whose start task lists the user as an operator, which means the
            // workflows this user may launch.
            return GetEntitys<t_wf_workflow>("id in (select workflow_id from t_wf_worktask where [type]='start' and id in (select worktask_id from t_wf_worktask_operation where user_id='" + user_id + "'))");
        }

        /// <summary>
        /// 获取待办工作流列表（已经提交给当前用户）
        /// </summary>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public IList<t_wf_workflow_instance> GetToDoList(Guid user_id)
        {
            // Loads every open instance and then calls GetOperationUser on each one. Each call
            // runs the full next-task routing, so cost grows with the number of open instances.
            return GetEntitys<t_wf_workflow_instance>("end_time<start_time").Where(p => GetOperationUser(p.id).Any(u => u.id == user_id)).ToList();
        }
        /// <summary>
        /// 获取需要当前用户审核的工作流列表（最后一个经User提交的工作流）
        /// </summary>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public IList<t_wf_workflow_instance> GetNeedToDoList(Guid user_id)
        {
            // Selects open instances where this user added a task instance for the task that is
            // still current, which means the user submitted the step the instance is waiting on.
            return GetEntitys<t_wf_workflow_instance>("end_time<start_time and id in (select workflow_instance_id from t_wf_worktask_instance where task_id=current_task_id and add_user='" + user_id + "')");
        }
        #endregion

        #region  工作流日志

        /// <summary>
        /// Each call inserts one new log row with a fresh id and the current time, so repeated
        /// actions are all kept.
        /// </summary>
        public void WriteWorkflowLog(string action, Guid worktask_id, Guid user_id)
        {
            // The log is keyed by worktask id, not by instance id, so rows from different
            // instances of the same task are not told apart here.
            Insert(new t_wf_workflow_log { id = Guid.NewGuid(), action = action, worktask_id = worktask_id, add_user = user_id, add_time = DateTime.Now });
        }

        #endregion
    }

    /**
     * 处理工作流的具体操作（如启动 审批)
     * */
    public class WorkFlowEngine
    {
        /// <summary>
        /// The class has no fields or other members, so constructing it has no effect.
        /// </summary>
        public WorkFlowEngine()
        { }


    }
}
