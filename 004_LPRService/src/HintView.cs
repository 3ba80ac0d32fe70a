/*
 * Read-only IHint view over a property's HintAttribute, falling back to the property's name when
 * the hint has no label.
 */
using System;
using System.Reflection;

namespace LPRService
{
	public class HintView: IHint
	{
		public string Label
		{
			get
			{
				if (!String.IsNullOrWhiteSpace(_hint.Label)) return _hint.Label;
				else return _prop.Name;
			}
			// Setters discard values; all data comes from the wrapped attribute.
			set
			{
			}
		}
		public string Description
		{
			get { return _hint.Description; }
			set
			{
			}
		}
		public string PlaceHolder
		{
			get { return _hint.PlaceHolder; }
			set
			{
			}
		}
		public bool Password
		{
			get { return _hint.Password; }
			set
			{
			}
		}
	
		public HintView(HintAttribute hint, PropertyInfo prop)
		{
			// Both arguments are required because the getters dereference them.
			if (null == hint)
				throw new ArgumentNullException("hint");
			if (null == prop)
				throw new ArgumentNullException("prop");

			_hint = hint;
			_prop = prop;
		}

		private readonly HintAttribute _hint;
		private readonly PropertyInfo _prop;
	}
}
