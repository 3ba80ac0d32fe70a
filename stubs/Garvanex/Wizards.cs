// Stand-in for the Garvanex UI framework (not served): the wizard view-model base, its steps, commands,
// property-change notification and validation rules.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Garvanex.Infrastructure.Bindings.Commands;
using Garvanex.Infrastructure.Common;

namespace Garvanex.Infrastructure.Common
{
	/// <summary>Sets a field and raises the change of the property that holds it.</summary>
	public class PropertyChangedNotifier
	{
		private readonly Action<string> _raise;

		public PropertyChangedNotifier(Action<string> raise)
		{
			_raise = raise;
		}

		public bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return false;
			field = value;
			_raise(propertyName);
			return true;
		}
	}
}

namespace Garvanex.Infrastructure.Bindings
{
	/// <summary>Marks whether a property raises its change itself.</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class NotifyPropertyChangedAttribute : Attribute
	{
		public NotifyPropertyChangedAttribute(bool notify) { Notify = notify; }
		public bool Notify { get; }
	}

	public static class Helpers
	{
		public static void Send(SynchronizationContext context, Action action)
		{
			if (context == null) action();
			else context.Send(x => action(), null);
		}

		public static void Post(SynchronizationContext context, Action action)
		{
			if (context == null) action();
			else context.Post(x => action(), null);
		}
	}

	public static class CommandExtensions
	{
		public static void SetCommand<T>(this T owner, Expression<Func<T, ICommand>> property, ICommand command)
		{
			((PropertyInfo)((MemberExpression)property.Body).Member).SetValue(owner, command);
		}
	}
}

namespace Garvanex.Infrastructure.Bindings.Commands
{
	public interface ICommand
	{
		bool CanExecute(object parameter);
		void Execute(object parameter);
	}

	public class HardCommand : ICommand
	{
		private readonly Action _execute;
		private readonly Func<bool> _canExecute;

		public HardCommand(Action execute, Func<bool> canExecute)
		{
			_execute = execute;
			_canExecute = canExecute;
		}

		public bool CanExecute(object parameter) => _canExecute == null || _canExecute();
		public void Execute(object parameter) { if (CanExecute(parameter)) _execute(); }
	}
}

namespace Garvanex.Infrastructure.Bindings.Commands.Generic
{
	public class HardCommand<T> : ICommand
	{
		private readonly Action<T> _execute;
		private readonly Func<T, bool> _canExecute;

		public HardCommand(Action<T> execute, Func<T, bool> canExecute)
		{
			_execute = execute;
			_canExecute = canExecute;
		}

		public bool CanExecute(object parameter) => _canExecute == null || _canExecute((T)parameter);
		public void Execute(object parameter) { if (CanExecute(parameter)) _execute((T)parameter); }
	}
}

namespace Garvanex.Views
{
	public class ClosedEventArgs : EventArgs
	{
		public ClosedEventArgs(bool isAccepted) { IsAccepted = isAccepted; }
		public bool IsAccepted { get; }
	}
}

namespace Garvanex.Views.Wizards
{
	using Garvanex.Views;

	public class WizardStep
	{
		public Enum ViewKind { get; protected set; }
		public Func<bool> CanExecuteNextStepDelegate { get; set; }
		public Func<bool> CanExecutePreviousStepDelegate { get; set; }
		public Func<bool> CanExecuteCancelDelegate { get; set; }
		/// <summary>Runs when Cancel is chosen on this step instead of closing the wizard.</summary>
		public Action CancelDelegate { get; set; }
		/// <summary>Runs when the step becomes current; gets the index of the step left.</summary>
		public Action<int> EnterDelegate { get; set; }
		public bool IsIndexed { get; set; }
		public int IndexGroup { get; set; }
		public bool IsRequired { get; set; }
	}

	/// <summary>
	/// A wizard: a list of steps walked with Next and Previous under the steps' delegates; Next on the last step finishes
	/// (closes accepted), Cancel closes not accepted unless the step handles it. With IsAutoForward the wizard goes on by itself
	/// while Next is allowed.
	/// </summary>
	public abstract class WizardViewModelBase : INotifyPropertyChanged, IDataErrorInfo
	{
		protected readonly List<WizardStep> _steps = new List<WizardStep>();
		private readonly List<ICommand> _commands = new List<ICommand>();
		private readonly List<KeyValuePair<string, Func<string>>> _rules = new List<KeyValuePair<string, Func<string>>>();
		private int _index = -1;
		private string _caption;

		protected WizardViewModelBase()
		{
			PropertyChangedNotifier = new PropertyChangedNotifier(OnPropertyChanged);
			NextCommand = new HardCommand(ExecuteNextCommand, CanExecuteNextCommand);
			PreviousCommand = new HardCommand(ExecutePreviousCommand, CanExecutePreviousCommand);
			CancelCommand = new HardCommand(ExecuteCancelCommand, CanExecuteCancelCommand);
		}

		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler<ClosedEventArgs> Closed;

		public PropertyChangedNotifier PropertyChangedNotifier { get; }
		public ICommand NextCommand { get; }
		public ICommand PreviousCommand { get; }
		public ICommand CancelCommand { get; }
		public ICommand HelpCommand { get; protected set; }

		public string Caption
		{
			get { return _caption; }
			set { SetProperty2(ref _caption, value, nameof(Caption)); }
		}

		public int CurrentStepIndex => _index;
		public WizardStep CurrentStep => _index >= 0 && _index < _steps.Count ? _steps[_index] : null;
		public WizardStep DisplayStep => CurrentStep;
		public bool IsAutoForward { get; set; }

		public void Start()
		{
			_index = -1;
			if (_steps.Count > 0) GoTo(0);
		}

		public void Stop()
		{
			_index = -1;
			OnPropertyChanged(nameof(DisplayStep));
		}

		private void GoTo(int index)
		{
			int previous = _index;
			_index = index;
			CurrentStep?.EnterDelegate?.Invoke(previous);
			if (_index != index) return;
			OnPropertyChanged(nameof(DisplayStep));
			UpdateState();
		}

		private bool IsLastStep => _index == _steps.Count - 1;

		public bool CanExecuteNextCommand()
		{
			var step = CurrentStep;
			if (step == null) return false;
			if (step.CanExecuteNextStepDelegate == null) return IsLastStep;
			return step.CanExecuteNextStepDelegate();
		}

		public void ExecuteNextCommand()
		{
			if (CurrentStep == null) return;
			if (IsLastStep) Close(true);
			else GoTo(_index + 1);
		}

		public bool CanExecutePreviousCommand()
		{
			var step = CurrentStep;
			return _index > 0 && step.CanExecutePreviousStepDelegate != null && step.CanExecutePreviousStepDelegate();
		}

		public void ExecutePreviousCommand()
		{
			if (_index > 0) GoTo(_index - 1);
		}

		public bool CanExecuteCancelCommand()
		{
			var step = CurrentStep;
			return step?.CanExecuteCancelDelegate != null && step.CanExecuteCancelDelegate();
		}

		public void ExecuteCancelCommand()
		{
			var step = CurrentStep;
			if (step?.CancelDelegate != null) step.CancelDelegate();
			else Close(false);
		}

		public void Close(bool isAccepted)
		{
			OnClosed(new ClosedEventArgs(isAccepted));
		}

		protected virtual bool CanAutoForward() => IsAutoForward && CurrentStep != null;

		public void AutoForward()
		{
			if (CanAutoForward() && CanExecuteNextCommand()) ExecuteNextCommand();
		}

		/// <summary>Tells the views that the state changed and goes on when auto-forward is set.</summary>
		public void UpdateState()
		{
			OnPropertyChanged(string.Empty);
			AutoForward();
		}

		protected virtual void OnClosed(ClosedEventArgs e)
		{
			Closed?.Invoke(this, e);
		}

		protected void RegisterCommand(ICommand command)
		{
			_commands.Add(command);
		}

		protected virtual bool CanExecuteHelpCommand() => false;

		protected virtual void ExecuteHelpCommand() { }

		protected bool SetProperty2<T>(ref T field, T value, string propertyName)
		{
			return PropertyChangedNotifier.SetField(ref field, value, propertyName);
		}

		protected void OnPropertyChanged<T>(Expression<Func<T>> property)
		{
			OnPropertyChanged(((MemberExpression)property.Body).Member.Name);
		}

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected void AddValidationRule<TViewModel, TProperty>(Expression<Func<TProperty>> property, Func<TViewModel> target,
			Func<TViewModel, bool> isValid, Func<TViewModel, string> message)
		{
			string name = ((MemberExpression)property.Body).Member.Name;
			_rules.Add(new KeyValuePair<string, Func<string>>(name, () => isValid(target()) ? null : message(target())));
		}

		/// <summary>The message of the first broken rule of the property, or null.</summary>
		public string this[string columnName] =>
			_rules.Where(x => x.Key == columnName).Select(x => x.Value()).FirstOrDefault(x => x != null);

		public string Error => _rules.Select(x => x.Value()).FirstOrDefault(x => x != null);
	}
}
