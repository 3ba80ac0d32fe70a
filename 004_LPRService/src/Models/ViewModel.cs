/*
 * Base data for rendered views: the engine version, the layout name and a model state, plus a
 * generic form that wraps one model value.
 */
using System;

namespace LPRService.Models
{
    public class SearchConfig
    {
        public string Text { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }

    public class ViewModel
    {
        public string EngineVersion         { get; set; }
        public string Layout                { get; set; } = "LPRService.Views.Layout.cshtml";
        public bool   TagsUser              { get; set; }

        public System.Web.Http.ModelBinding.ModelStateDictionary
            ModelState { get; set; } = new System.Web.Http.ModelBinding.ModelStateDictionary();

        public
        ViewModel()
            => init();

        private void
        init()
        {
            // Read from AppConfig at each construction, so every view model carries the current
            // engine version.
            EngineVersion   = Ralsavel.Internal.LibCommon.Static<AppConfig>.V().EngineVersion;
        }
    }

    public class ViewModel<T> : ViewModel
    {
        public T Value { get; }

        public
        ViewModel(T model)
            => Value        = model;

        /// <summary>
        /// Lets a ViewModel&lt;T&gt; stand in where T is expected; converting a null wrapper
        /// throws.
        /// </summary>
        public static implicit operator T(ViewModel<T> some) => some.Value;
    }
}
