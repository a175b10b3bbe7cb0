/*
 * Wraps an execute delegate and an optional predicate as an ICommand. CanExecute returns true when
 * no predicate is given.
 */
using System;
using System.Windows.Input;

namespace SistemIzleyici.ViewModels;

/// <summary>Basit ICommand uygulaması; yalnızca VM katmanında kullanılır.</summary>
internal sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    : ICommand
{
    /// <summary>
    /// Subscribers are forwarded to CommandManager.RequerySuggested, so re-evaluation follows WPF's
    /// requery triggers.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => execute(parameter);
}
