/*
 * Callbacks a task requester implements to receive task completion and progress.
 */
namespace gardaTo
{
    public interface iTask_Requester_CallBack
    {
        void On_Task_Completed(TaskPackage pck);
        void On_Task_Progress_Changed(string msg, float value);
    }
}
