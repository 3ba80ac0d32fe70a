/*
 * Defines the contracts between the service host, its web layer and the recognition. ILPRService
 * covers starting and stopping the service, the recognition and the web service, plus helpers used
 * by the web pages. ILPRImpl covers settings review and the monitor list. ILPRServiceImpl joins
 * the two and is implemented by LPRService. ITagImport is a WCF service contract for handing over
 * a tag list.
 */
namespace LPRService
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Database;
    using Interfaces;
    using Interop;

    public interface IFrameArchiveManager
    {
        string GenerateFramePath(DateTime time);
    }

    public interface IExceptionLog
    {
        void LogException(Exception ex);
    }

    namespace Interfaces
    {
        [ServiceContract]
        public interface ITagImport
        {
            [OperationContract]
            void HandOverTags(List<TagConfig> tags);
        }

        public interface ILPRService
        {
            void Start();
            void Stop();

            void StartLPR();
            void StopLPR();
            void RestartLPR();

            void DispatchToModules(SimplePlate sp);

            void StartWebService();
            void StopWebService();

            string GetInitState();
            string GetModuleIndexEmbedded(string mn);
            void ForwardPostDataToModule(string mn, string key, string data);
            RazorService GetRazorService();
            WebService GetWebService();
        }

        public interface ILPRImpl
        {
            void ReviewConfig();

            void UpdateInstanceConfig();

            System.Collections.ObjectModel.ReadOnlyCollection<ServerMonitor> GetMonitors();
        }

        /// <summary>
        /// Joins both contracts, so one object can be passed wherever either contract is expected.
        /// </summary>
        public interface ILPRServiceImpl : ILPRService, ILPRImpl
        {
        }
    }
}
