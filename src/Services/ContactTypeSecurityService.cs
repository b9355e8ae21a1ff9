namespace IxvoLor.App.Services;

/// <summary>
/// Prevents an A/P specialist from creating or changing a Customer contact,
/// while preserving existing Customer assignments for users who can only work
/// with A/P or A/R.
/// </summary>
public static class ContactTypeSecurityService
{
    public static string ResolveType(string? currentType,bool isNew,string permissionArea,bool canAp,bool canAr)
    {
        // Any type other than Vendor or Both, including null, is treated as Customer.
        var existing=currentType=="Vendor"||currentType=="Both"?currentType
            :"Customer";
        // A user with only A/P rights creates Vendors, while an existing contact keeps its type.
        if(permissionArea=="AP" && canAp && !canAr)return isNew?"Vendor":existing;
        if(permissionArea=="AR" && canAr && !canAp)return isNew?"Customer":existing;
        return existing;
    }

    public static bool CanEditExistingType(string? currentType,bool isNew,string permissionArea,bool canAp,bool canAr)
    {
        // A new contact can always be edited, because ResolveType has already fixed its type.
        if(isNew)return true;
        // A user with only A/P rights cannot change a contact's type if it is a Customer or if its
        // type is unset.
        if(permissionArea=="AP" && canAp && !canAr)
            return currentType=="Vendor"||currentType=="Both";
        if(permissionArea=="AR" && canAr && !canAp)
            return currentType=="Customer"||currentType=="Both";
        return true;
    }
}
