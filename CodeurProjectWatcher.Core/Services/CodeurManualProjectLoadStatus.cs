/*
 * Outcome codes for loading a project by hand, with explicit values from zero to three.
 */
namespace CodeurProjectWatcher.Core.Services;

public enum CodeurManualProjectLoadStatus
{
 Success=0,
 InvalidInput=1,
 Restricted=2,
 EmptyContent=3
}
