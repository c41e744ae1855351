/*
 * Plain property classes that stand for workflow tables and views; BaseBussnies maps each class to
 * the table of the same name and each property to a like-named column. Only
 * v_t_wf_workflow_instance_data has a method, which builds the query for an instance's business
 * record.
 */
using System;

namespace calsaVio.WorkFlow.Entity
{
    public class t_wf_workflow
    {
        public Guid id { get; set; }
        public string caption { get; set; }
    }

    public class t_wf_worktask
    {
        public Guid id { get; set; }
        public string caption { get; set; }
    }

    public class t_wf_worktask_operation
    {
        public Guid user_id { get; set; }
    }

    public class v_t_wf_contenction_line
    {
        public Guid begin_worktask_id { get; set; }
        public Guid end_task_id { get; set; }
        public string condition { get; set; }
    }

    public class t_wf_workflow_instance
    {
        public Guid id { get; set; }
        public Guid workflow_id { get; set; }
        /// <summary>
        /// Key of the business record as text; the lookup query compares it as a quoted string.
        /// </summary>
        public string workflow_data_key_value { get; set; }
        /// <summary>
        /// Tests expect the day as yyyyMMdd followed by a four-digit count that starts at 0001.
        /// </summary>
        public string code { get; set; }
        public string caption { get; set; }
        public Guid current_task_id { get; set; }
        /// <summary>
        /// The tests and the example count an instance as running while end_time is earlier than
        /// start_time, and as ended once it is not.
        /// </summary>
        public DateTime start_time { get; set; }
        public DateTime end_time { get; set; }
        public Guid add_user { get; set; }
        public DateTime add_time { get; set; }
    }

    public class v_t_wf_workflow_instance
    {
        public Guid workflow_id { get; set; }
        public string workflow_data_key_value { get; set; }
        public Guid current_task_id { get; set; }
        public Guid add_user { get; set; }
        public string master_table { get; set; }
        public string master_key { get; set; }
    }

    public class v_t_wf_workflow_instance_data
    {
        public string master_table { get; set; }
        public string master_key { get; set; }
        public string workflow_data_key_value { get; set; }

        /// <summary>
        /// 获取业务数据的查询语句
        /// </summary>
        public string getDataCommand()
        {
            // With master_table leave, master_key id and key value k this gives select * from
            // leave where id='k'; the table and column names go in as they are.
            return "select * from " + master_table + " where " + master_key + "='" + workflow_data_key_value + "'";
        }
    }

    public class t_wf_worktask_instance
    {
        public Guid id { get; set; }
        public Guid task_id { get; set; }
        public Guid workflow_instance_id { get; set; }
        public Guid add_user { get; set; }
        public DateTime add_time { get; set; }
    }

    public class t_wf_workflow_log
    {
        public Guid id { get; set; }
        public string action { get; set; }
        public Guid worktask_id { get; set; }
        public Guid add_user { get; set; }
        public DateTime add_time { get; set; }
    }

    public class v_wf_user_information
    {
        public string name { get; set; }
        public string username { get; set; }
    }
}
