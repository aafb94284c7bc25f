/*
 * A proposed price with its pricing mode and reason, delivery and first-result days with their
 * reason, and a manual-review flag. Price is nullable, so a missing price stays distinct from
 * zero.
 */
namespace CodeurProjectWatcher.Core.Models;

public sealed class ApplicationProposal
{
 public int? Price{get;set;}
 public string PricingMode{get;set;}="flat_rate";
 public string PriceReason{get;set;}="";
 public int DeliveryDays{get;set;}
 public int FirstResultDays{get;set;}
 public string DelayReason{get;set;}="";
 public bool RequiresManualReview{get;set;}
}
