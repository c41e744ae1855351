create table SysUser (id text primary key, name text, username text);
create view v_wf_user_information as select id as user_id, name, username from SysUser;
create table t_wf_workflow (id text primary key, caption text, master_table text, master_key text);
create table t_wf_worktask (id text primary key, workflow_id text, caption text, [type] text);
create table t_wf_contenction_line (id text primary key, workflow_id text, begin_worktask_id text, end_task_id text, condition text);
create view v_t_wf_contenction_line as select * from t_wf_contenction_line;
create table t_wf_worktask_operation (id text primary key, worktask_id text, user_id text);
create table t_wf_workflow_instance (id text primary key, workflow_id text, workflow_data_key_value text, code text, caption text,
  current_task_id text, start_time text, end_time text, add_user text, add_time text);
create view v_t_wf_workflow_instance as select i.*, w.master_table, w.master_key
  from t_wf_workflow_instance i join t_wf_workflow w on w.id = i.workflow_id;
create view v_t_wf_workflow_instance_data as select i.id, w.master_table, w.master_key, i.workflow_data_key_value
  from t_wf_workflow_instance i join t_wf_workflow w on w.id = i.workflow_id;
create table t_wf_worktask_instance (id text primary key, task_id text, workflow_instance_id text, add_user text, add_time text);
create table t_wf_workflow_log (id text primary key, action text, worktask_id text, add_user text, add_time text);
create table t_sys_sequence (name text primary key, value int);
