/*
 * Four backup results; Unknown is listed first, so it is the default value of an unset
 * BackupOutcome.
 */
using System.Text.Json.Nodes;
using System.Windows;
using BraleTra.Native;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

public enum BackupOutcome
{
    Unknown,
    Ok,
    Warn,
    Fail,
}
