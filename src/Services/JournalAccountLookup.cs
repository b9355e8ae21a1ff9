/*
 * Resolves typed text to one account from the supplied list, returning the account, or null
 * together with a message for the user.
 */
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public static class JournalAccountLookup
{
    public static AccountChoice? Find(IReadOnlyList<AccountChoice> accounts,string? rawInput,out string message)
    {
        string input=(rawInput??"").Trim();
        // Blank input is not treated as an error: it yields null with an empty message.
        if(input.Length==0){message="";return null;}

        // Exact checks run first, on number, then name, then display text; each ignores case and
        // takes the first match in list order.
        var exact=accounts.FirstOrDefault(a=>string.Equals(a.Number,input,StringComparison.OrdinalIgnoreCase));
        if(exact!=null){message="";return exact;}

        var byName=accounts.FirstOrDefault(a=>string.Equals(a.Name,input,StringComparison.OrdinalIgnoreCase));
        if(byName!=null){message="";return byName;}

        var byDisplay=accounts.FirstOrDefault(a=>string.Equals(a.Display,input,StringComparison.OrdinalIgnoreCase));
        if(byDisplay!=null){message="";return byDisplay;}

        // Partial matching accepts a number prefix or a name substring; input 12 against accounts
        // 1200 and 1210 gives two matches and the "type more" message.
        var unique=accounts.Where(a=>a.Number.StartsWith(input,StringComparison.OrdinalIgnoreCase)||a.Name.Contains(input,StringComparison.OrdinalIgnoreCase)).ToList();
        if(unique.Count==1){message="";return unique[0];}
        message=unique.Count>1?"Multiple matches — type more":"Account not found";
        return null;
    }
}
