/*
 * Reports revenue, vendor-bill cost, job count, bill count and miles per asset for a date range,
 * using only posted, non-void invoices and vendor bills, and lists the individual lines behind
 * those figures. ListAssets supplies the pick list with active assets first. Build runs one
 * aggregate query for each distinct selected id. BuildDetail returns the revenue and cost lines
 * for a single asset. Each public method demands both Assets View and Reports View before opening
 * a connection, and money stays in integer minor units.
 */
using System.Data; using System.Data.Common; using System.Globalization; using System.Linq; using Microsoft.Data.Sqlite; using IxvoLor.App.Data; using IxvoLor.App.Models;
namespace IxvoLor.App.Services{public static class AssetProfitabilityService{public static IReadOnlyList<AssetProfitabilitySelectionRow> ListAssets(){PermissionService.Demand(PermissionService.Code("Assets","View"),"view Assets for profitability reporting");PermissionService.Demand(PermissionService.Code("Reports","View"),"view Asset profitability");using var c=Database.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT Id,COALESCE(AssetNo,''),COALESCE(Description,''),COALESCE(Category,''),COALESCE(Status,'Active')\nFROM Assets\nORDER BY CASE WHEN COALESCE(Status,'Active')='Active' THEN 0 ELSE 1 END,AssetNo,Description";using var r=cmd.ExecuteReader();var o=new List<AssetProfitabilitySelectionRow>();while(r.Read())o.Add(new AssetProfitabilitySelectionRow{AssetId=r.GetString(0),AssetNo=r.GetString(1),Description=r.GetString(2),Category=r.GetString(3),Status=r.GetString(4)});return o;}
/// <summary>
/// Both dates are cut to midnight so the time of day cannot shift the inclusive range. Input
/// validation throws before any permission check runs, and a null or empty selection is rejected.
/// </summary>
public static IReadOnlyList<AssetProfitabilityRow> Build(DateTime from,DateTime to,IReadOnlyCollection<string> assetIds){from=from.Date;to=to.Date;if(to<from)throw new InvalidOperationException("To date cannot be earlier than From date.");if(assetIds==null||assetIds.Count==0)throw new InvalidOperationException("Select at least one Asset.");PermissionService.Demand(PermissionService.Code("Assets","View"),"view Assets for profitability reporting");PermissionService.Demand(PermissionService.Code("Reports","View"),"view Asset profitability");
// Invoice revenue is split by load share: line amount × this tractor's loads on the invoice ÷ all
// loads on the invoice. With integer amounts SQLite truncates, so a 10000 line with 2 of 3 loads
// gives 20000/3 = 6666. Multiplying first keeps that precision, and the EXISTS filter guarantees
// the divisor is at least one. The dates are passed as yyyy-MM-dd so SQLite date() compares them
// correctly. An id with no Assets row returns nothing and is skipped. Missing load miles count as
// zero.
using var c=Database.Open();var rows=new List<AssetProfitabilityRow>();foreach(var assetId in assetIds.Distinct(StringComparer.OrdinalIgnoreCase)){string sql="""
SELECT a.Id,COALESCE(a.AssetNo,''),COALESCE(a.Description,''),COALESCE(a.Category,''),
 COALESCE((
   SELECT SUM(il.AmountMinor*(SELECT COUNT(*) FROM TruckingLoads t2 WHERE t2.InvoiceId=i.Id AND t2.TractorAssetId=a.Id)/(SELECT COUNT(*) FROM TruckingLoads t3 WHERE t3.InvoiceId=i.Id))
   FROM Invoices i
   JOIN InvoiceLines il ON il.InvoiceId=i.Id
   WHERE EXISTS(SELECT 1 FROM TruckingLoads tl WHERE tl.InvoiceId=i.Id AND tl.TractorAssetId=a.Id)
     AND COALESCE(i.DocumentType,'Invoice')='Invoice'
     AND COALESCE(i.PostedEntryId,'')<>''
     AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')
     AND date(i.Date) BETWEEN date($from) AND date($to)
 ),0) AS RevenueMinor,
 COALESCE((
   SELECT SUM(vbl.AmountMinor)
   FROM VendorBillLines vbl
   JOIN VendorBills vb ON vb.Id=vbl.BillId
   WHERE vbl.AssetId=a.Id
     AND COALESCE(vb.PostedEntryId,'')<>''
     AND COALESCE(vb.Status,'') NOT IN ('Voided','Corrected')
     AND date(vb.Date) BETWEEN date($from) AND date($to)
 ),0) AS ApCostMinor,
 COALESCE((
   SELECT COUNT(DISTINCT tl.JobNo)
   FROM TruckingLoads tl
   JOIN Invoices i ON i.Id=tl.InvoiceId
   WHERE tl.TractorAssetId=a.Id
     AND COALESCE(i.DocumentType,'Invoice')='Invoice'
     AND COALESCE(i.PostedEntryId,'')<>''
     AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')
     AND date(i.Date) BETWEEN date($from) AND date($to)
 ),0) AS JobCount,
 COALESCE((
   SELECT COUNT(DISTINCT vb.Id)
   FROM VendorBillLines vbl
   JOIN VendorBills vb ON vb.Id=vbl.BillId
   WHERE vbl.AssetId=a.Id
     AND COALESCE(vb.PostedEntryId,'')<>''
     AND COALESCE(vb.Status,'') NOT IN ('Voided','Corrected')
     AND date(vb.Date) BETWEEN date($from) AND date($to)
 ),0) AS BillCount,
 COALESCE((
   SELECT SUM(COALESCE(tl.LoadedMiles,0)+COALESCE(tl.DeadheadMiles,0))
   FROM TruckingLoads tl
   JOIN Invoices i ON i.Id=tl.InvoiceId
   WHERE tl.TractorAssetId=a.Id
     AND COALESCE(i.DocumentType,'Invoice')='Invoice'
     AND COALESCE(i.PostedEntryId,'')<>''
     AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')
     AND date(i.Date) BETWEEN date($from) AND date($to)
 ),0) AS TotalMiles
FROM Assets a WHERE a.Id=$asset
""";using var cmd=c.CreateCommand();cmd.CommandText=sql;cmd.Parameters.AddWithValue("$asset",assetId);cmd.Parameters.AddWithValue("$from",from.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("$to",to.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));using var r=cmd.ExecuteReader();if(!r.Read())continue;
// The column order here must match the SELECT list above. Miles are read as a double and the two
// counts as 32-bit integers.
rows.Add(new AssetProfitabilityRow{AssetId=r.GetString(0),AssetNo=r.GetString(1),Description=r.GetString(2),Category=r.GetString(3),RevenueMinor=r.GetInt64(4),ApCostMinor=r.GetInt64(5),JobCount=r.GetInt32(6),BillCount=r.GetInt32(7),TotalMiles=r.GetDouble(8)});}
// The result is sorted by AssetNo, ignoring case, rather than by selection order. Ids that matched
// no asset are simply absent.
return rows.OrderBy(x=>x.AssetNo,StringComparer.OrdinalIgnoreCase).ToList();}
/// <summary>
/// An empty or blank asset id is rejected before the dates are checked.
/// </summary>
public static IReadOnlyList<AssetProfitabilityDetailRow> BuildDetail(string assetId,DateTime from,DateTime to){if(string.IsNullOrWhiteSpace(assetId))throw new InvalidOperationException("Select an Asset.");from=from.Date;to=to.Date;if(to<from)throw new InvalidOperationException("To date cannot be earlier than From date.");
PermissionService.Demand(PermissionService.Code("Assets","View"),"view Asset profitability detail");PermissionService.Demand(PermissionService.Code("Reports","View"),"view Asset profitability detail");using var c=Database.Open();
var rows=new List<AssetProfitabilityDetailRow>();
// Revenue lines use the same load-share formula as Build, truncated per line, so their sum equals
// that asset's RevenueMinor. JobNo joins the distinct job numbers of this tractor's loads on the
// invoice. A date that fails to parse falls back to the From date.
using(var cmd=c.CreateCommand()){cmd.CommandText="""
SELECT i.Date,COALESCE(i.InvoiceNo,''),COALESCE((SELECT GROUP_CONCAT(DISTINCT tl.JobNo) FROM TruckingLoads tl WHERE tl.InvoiceId=i.Id AND tl.TractorAssetId=$asset),''),COALESCE(i.Customer,''),
       COALESCE(il.Description,''),il.AmountMinor*(SELECT COUNT(*) FROM TruckingLoads t2 WHERE t2.InvoiceId=i.Id AND t2.TractorAssetId=$asset)/(SELECT COUNT(*) FROM TruckingLoads t3 WHERE t3.InvoiceId=i.Id)
FROM Invoices i
JOIN InvoiceLines il ON il.InvoiceId=i.Id
WHERE EXISTS(SELECT 1 FROM TruckingLoads tl WHERE tl.InvoiceId=i.Id AND tl.TractorAssetId=$asset)
  AND COALESCE(i.DocumentType,'Invoice')='Invoice'
  AND COALESCE(i.PostedEntryId,'')<>''
  AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')
  AND date(i.Date) BETWEEN date($from) AND date($to)
ORDER BY date(i.Date),i.InvoiceNo,il.LineNo
""";cmd.Parameters.AddWithValue("$asset",assetId);cmd.Parameters.AddWithValue("$from",from.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("$to",to.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));using var r=cmd.ExecuteReader();while(r.Read())rows.Add(new AssetProfitabilityDetailRow{Date=DateTime.TryParse(r.GetString(0),out var parsed)?parsed:from,Type="Revenue",Reference=r.GetString(1),JobNo=r.GetString(2),Party=r.GetString(3),Description=r.GetString(4),RevenueMinor=r.GetInt64(5)});}
// The cost job is the bill line's Job unless it is null or empty, then the bill header's Job, then
// an empty string. The filters mirror Build's ApCostMinor so the totals agree.
using(var cmd=c.CreateCommand()){cmd.CommandText="""
SELECT vb.Date,COALESCE(vb.BillNo,''),COALESCE(NULLIF(vbl.Job,''),vb.Job,''),COALESCE(vb.Vendor,''),
       COALESCE(vbl.Description,''),vbl.AmountMinor
FROM VendorBillLines vbl
JOIN VendorBills vb ON vb.Id=vbl.BillId
WHERE vbl.AssetId=$asset
  AND COALESCE(vb.PostedEntryId,'')<>''
  AND COALESCE(vb.Status,'') NOT IN ('Voided','Corrected')
  AND date(vb.Date) BETWEEN date($from) AND date($to)
ORDER BY date(vb.Date),vb.BillNo,vbl.LineNo
""";cmd.Parameters.AddWithValue("$asset",assetId);cmd.Parameters.AddWithValue("$from",from.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("$to",to.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));using var r=cmd.ExecuteReader();while(r.Read())rows.Add(new AssetProfitabilityDetailRow{Date=DateTime.TryParse(r.GetString(0),out var parsed)?parsed:from,Type="A/P Cost",Reference=r.GetString(1),JobNo=r.GetString(2),Party=r.GetString(3),Description=r.GetString(4),CostMinor=r.GetInt64(5)});}
// On the same date, "A/P Cost" rows sort ahead of "Revenue" rows. References within a type sort
// ignoring case.
return rows.OrderBy(x=>x.Date).ThenBy(x=>x.Type).ThenBy(x=>x.Reference,StringComparer.OrdinalIgnoreCase).ToList();}
}}
