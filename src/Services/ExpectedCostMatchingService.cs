/*
 * Links a vendor bill's lines to job expected costs that are still outstanding.
 * OutstandingForVendor lists a vendor's costs still in Expected status so they can be picked.
 * ValidateDraftMatches checks the chosen links inside the caller's connection and transaction.
 * ApplyPostedMatches runs that same check again and then marks each linked cost Matched, recording
 * the bill line, the actual amount and the variance. Each update only succeeds while the cost is
 * still Expected, so a cost matched elsewhere between validation and posting makes the posting
 * fail instead of being overwritten.
 */
namespace IxvoLor.App.Services;

public static class ExpectedCostMatchingService
{
    public static IReadOnlyList<ExpectedCostChoice> OutstandingForVendor(string vendor)
    {
        var r = new List<ExpectedCostChoice>();
        // A blank or whitespace vendor returns an empty list without opening the database.
        if (string.IsNullOrWhiteSpace(vendor)) return r;
        using var c = Data.Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
        SELECT Id,JobNo,Category,COALESCE(Description,''),COALESCE(VendorName,''),ExpectedAmountMinor
        FROM JobExpectedCosts
        WHERE Status='Expected' AND VendorName=$v
        ORDER BY JobNo,Category,Description
        """;
        // The vendor is trimmed before the equality test against VendorName, so spaces around the
        // input do not cause rows to be missed.
        cmd.Parameters.AddWithValue("$v", vendor.Trim());
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) r.Add(new ExpectedCostChoice(rd.GetString(0), rd.GetString(1), rd.GetString(2), rd.GetString(3), rd.GetString(4), rd.GetInt64(5)));
        return r;
    }

    public static void ValidateDraftMatches(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, string vendor, IReadOnlyList<Models.VendorBillLineRow> lines)
    {
        // The duplicate check compares trimmed ids without regard to case. Lines linked to "A1"
        // and "a1" give a count of 2 but only 1 distinct id, so the whole set is rejected before
        // any row is looked up.
        var ids = lines.Where(x=>!string.IsNullOrWhiteSpace(x.ExpectedCostId)).Select(x=>x.ExpectedCostId.Trim()).ToList();
        if (ids.Count != ids.Distinct(StringComparer.OrdinalIgnoreCase).Count()) throw new InvalidOperationException("The same expected cost cannot be matched to more than one bill line.");
        foreach (var x in lines.Where(x=>!string.IsNullOrWhiteSpace(x.ExpectedCostId)))
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction=tx;
            cmd.CommandText="SELECT JobNo,COALESCE(VendorName,''),Status FROM JobExpectedCosts WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id",x.ExpectedCostId.Trim());
            // Each linked line must name a row that still exists, is still Expected, and has the
            // same vendor and job. Vendor and job are trimmed and compared without regard to case.
            // The first line that fails stops validation, and its line number goes into the
            // message.
            using var rd=cmd.ExecuteReader(); if(!rd.Read()) throw new InvalidOperationException($"Bill line {x.LineNo}: the expected cost no longer exists.");
            string job=rd.GetString(0);string v=rd.GetString(1);string st=rd.GetString(2); rd.Close();
            if(st!="Expected") throw new InvalidOperationException($"Bill line {x.LineNo}: the expected cost has already been matched.");
            if(!v.Equals(vendor.Trim(),StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Bill line {x.LineNo}: the expected cost belongs to vendor {v}.");
            // A null Job on the line is treated as empty, so it only passes when the cost's JobNo
            // is also empty.
            if(!job.Equals((x.Job??"").Trim(),StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Bill line {x.LineNo}: the expected cost belongs to Job {job}.");
        }
    }

    public static void ApplyPostedMatches(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, string billId, string vendor, IReadOnlyList<Models.VendorBillLineRow> lines, string now)
    {
        // Validation runs again inside the posting transaction, so the checks and the updates see
        // the same data.
        ValidateDraftMatches(c,tx,vendor,lines);
        foreach (var x in lines.Where(x=>!string.IsNullOrWhiteSpace(x.ExpectedCostId)))
        {
            // The bill line's row id is looked up by bill id and line number. If no row is found,
            // the id falls back to 0.
            long lineId; using var find=c.CreateCommand(); find.Transaction=tx; find.CommandText="SELECT Id FROM VendorBillLines WHERE BillId=$b AND LineNo=$n"; find.Parameters.AddWithValue("$b",billId); find.Parameters.AddWithValue("$n",x.LineNo); lineId=Convert.ToInt64(find.ExecuteScalar()??0);
            long amount=MoneyMath.ToMinor(x.Amount);
            using var cmd=c.CreateCommand(); cmd.Transaction=tx;
            // Variance is worked out in SQL from the stored expected amount: an actual of 12500
            // against an expected 12000 stores 500. The Status='Expected' condition means the
            // update touches no row for a cost that is already matched.
            cmd.CommandText="UPDATE JobExpectedCosts SET Status='Matched',MatchedVendorBillLineId=$line,MatchedVendorBillId=$bill,ActualAmountMinor=$actual,VarianceMinor=$actual-ExpectedAmountMinor,MatchedAt=$at,UpdatedAt=$at WHERE Id=$id AND Status='Expected'";
            cmd.Parameters.AddWithValue("$line",lineId.ToString()); cmd.Parameters.AddWithValue("$bill",billId); cmd.Parameters.AddWithValue("$actual",amount); cmd.Parameters.AddWithValue("$at",now); cmd.Parameters.AddWithValue("$id",x.ExpectedCostId.Trim());
            // Any result other than exactly one updated row throws. The caller can then roll back
            // the shared transaction, so no partial set of matches is kept.
            if(cmd.ExecuteNonQuery()!=1) throw new InvalidOperationException($"Bill line {x.LineNo}: the expected cost changed before posting. Nothing was committed.");
        }
    }
}
