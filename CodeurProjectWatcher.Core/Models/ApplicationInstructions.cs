/*
 * Describes what an application must contain: a required prefix, three yes/no requirements and
 * free-form extra instructions.
 */
namespace CodeurProjectWatcher.Core.Models;
using System.Collections.Generic;

public sealed class ApplicationInstructions
{
public string RequiredPrefix{get;set;}="";
public bool RequiresBudgetEstimate{get;set;}
public bool RequiresDeliveryEstimate{get;set;}
public bool RequiresReferences{get;set;}
public List<string>OtherInstructions{get;set;}=new();
/// <summary>
/// True as soon as any single field is set. A prefix made only of whitespace does not count, and
/// OtherInstructions must not be null.
/// </summary>
public bool HasInstructions=>!string.IsNullOrWhiteSpace(RequiredPrefix)||RequiresBudgetEstimate||RequiresDeliveryEstimate||RequiresReferences||OtherInstructions.Count>0;
}
