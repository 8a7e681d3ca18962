/*
 * Contract for a manager whose lifetime runs from Initialize to ShutDown; OnProgress reports a
 * total and a completed count, and OnMessage passes startup text.
 */
namespace Calabash.Common
{
    public interface IComponentManger
    {
        /// <summary>
        /// These delegate types are nested inside the interface, which C# 8 allows, so code outside
        /// names them as IComponentManger.ProgressChangeHandler and
        /// IComponentManger.StartupMessageHandler.
        /// </summary>
        public delegate void ProgressChangeHandler(int total, int completed);
        public delegate void StartupMessageHandler(string message);
        event ProgressChangeHandler OnProgress;
        event StartupMessageHandler OnMessage;

        void Initialize();
        void ShutDown();
    }
}
