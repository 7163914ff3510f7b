/*
 * Status of a utility process step; an unset value defaults to Pending.
 */
using System.Windows;
using System.Windows.Controls;
using Dapper;

namespace ObtaVex.Views.Utilities
{
    public enum ProcessStepStatus { Pending, Running, Completed, Failed }
}
