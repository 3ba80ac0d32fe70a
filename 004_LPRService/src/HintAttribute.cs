/*
 * Property attribute carrying the label, description, placeholder and password flag used to
 * present a setting; each defaults to empty or false.
 */
using System;

namespace LPRService
{
	[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
	public class HintAttribute : Attribute, IHint
	{
		public string Label { get; set; } = "";
		public string Description { get; set; } = "";
		public string PlaceHolder { get; set; } = "";
		public bool Password { get; set; } = false;
	}
}
