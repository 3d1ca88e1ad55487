// Stand-in for the NationalInstruments.Core helpers the importer calls: small real versions.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;

namespace NationalInstruments.Core
{
    public abstract class Disposable : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                DisposeManagedResources();
            }
        }

        protected virtual void DisposeManagedResources()
        {
        }

        protected void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }

    /// <summary>Runs an action once, when disposed.</summary>
    public sealed class DisposeAction : IDisposable
    {
        private Action _action;

        public DisposeAction(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            _action?.Invoke();
            _action = null;
        }
    }

    public static class Log
    {
        public static void Assert(uint id, bool condition, string message)
        {
            if (!condition)
            {
                Trace.TraceError($"Assertion {id} failed: {message}");
            }
        }

        public static void AssertIsNotNull(uint id, object value, string message) => Assert(id, value is not null, message);
    }

    public static class Verifier
    {
        public static void VerifyArgumentIsNotNull(object argument, string argumentName)
        {
            if (argument is null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        public static void VerifyArgumentIsNotNullOrEmpty(string argument, string argumentName)
        {
            if (string.IsNullOrEmpty(argument))
            {
                throw new ArgumentException("The value must not be null or empty.", argumentName);
            }
        }
    }

    public class UserVisibleException : Exception
    {
        public UserVisibleException(string message)
            : base(message)
        {
        }

        public UserVisibleException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>Compares strings with their runs of digits taken as numbers ("Slot 2" before "Slot 10").</summary>
    public static class NaturalSort
    {
        public static int Compare(string x, string y, StringComparison comparison)
        {
            var xParts = Regex.Split(x ?? string.Empty, @"(\d+)");
            var yParts = Regex.Split(y ?? string.Empty, @"(\d+)");
            for (int i = 0; i < Math.Min(xParts.Length, yParts.Length); i++)
            {
                int result = i % 2 == 1 ? CompareNumbers(xParts[i], yParts[i]) : string.Compare(xParts[i], yParts[i], comparison);
                if (result != 0)
                {
                    return result;
                }
            }

            return xParts.Length.CompareTo(yParts.Length);
        }

        private static int CompareNumbers(string x, string y)
        {
            x = x.TrimStart('0');
            y = y.TrimStart('0');
            return x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
        }
    }

    public static class EnumerableExtensions
    {
        public static IEnumerable<T> ToSafeEnumerable<T>(this IEnumerable<T> source) => source ?? Enumerable.Empty<T>();

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }

    public static class EnumerableHelper
    {
        public static IEnumerable<KeyValuePair<TFirst, TSecond>> Zip<TFirst, TSecond>(IEnumerable<TFirst> first, IEnumerable<TSecond> second) =>
            first.Zip(second, (a, b) => new KeyValuePair<TFirst, TSecond>(a, b));
    }

    public static class HashCodeHelper
    {
        public static int CombineHashCodes(params int?[] hashCodes)
        {
            var hash = new HashCode();
            foreach (var hashCode in hashCodes)
            {
                hash.Add(hashCode);
            }

            return hash.ToHashCode();
        }
    }

    public static class StringUtilities
    {
        public static string MakeFileNameFilter(string fileTypeName, string extension) => $"{fileTypeName} (*{extension})|*{extension}";
    }

    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Gets or sets the view that shows this view model.</summary>
        public object View { get; set; }

        protected void NotifyPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            NotifyPropertyChanged(propertyName);
            return true;
        }
    }

    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandExtensions.RequerySuggested += value;
            remove => CommandExtensions.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute(parameter);
    }

    public static class CommandExtensions
    {
        internal static event EventHandler RequerySuggested;

        /// <summary>Tells every command's listeners to ask CanExecute again.</summary>
        public static void InvalidateRequerySuggested() => RequerySuggested?.Invoke(null, EventArgs.Empty);
    }

    public class ChoiceCommandParameterChoice
    {
        public ChoiceCommandParameterChoice(object value, PlatformImage image, string label)
        {
            Value = value;
            Label = label;
        }

        public object Value { get; }

        public string Label { get; }
    }

    /// <summary>Plain stand-in for NI's platform image type.</summary>
    public class PlatformImage
    {
    }

    public static class TaskExtensions
    {
        /// <summary>Lets a task run on without awaiting it; its failure is traced, not lost.</summary>
        public static void IgnoreAwait(this Task task, string operationName = null)
        {
            task.ContinueWith(t => Trace.TraceError($"{operationName ?? "Task"} failed: {t.Exception}"), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    public class NITaskCompletionSource<T> : TaskCompletionSource<T>
    {
        public NITaskCompletionSource(string name)
            : base(name, TaskCreationOptions.RunContinuationsAsynchronously)
        {
        }
    }
}
