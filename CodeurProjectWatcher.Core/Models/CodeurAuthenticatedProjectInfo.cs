/*
 * Offer and client details for a project. An unknown project count or email verification stays
 * null rather than becoming zero or false.
 */
namespace CodeurProjectWatcher.Core.Models;

public sealed class CodeurAuthenticatedProjectInfo
{
 public string OfferId{get;set;}="";
 public string OfferEditUrl{get;set;}="";
 public bool HasApplied{get;set;}
 public string ClientAlias{get;set;}="";
 public string ClientCountry{get;set;}="";
 public string ClientPostalCode{get;set;}="";
 public int? ClientProjectsCount{get;set;}
 public bool? ClientEmailVerified{get;set;}
}
