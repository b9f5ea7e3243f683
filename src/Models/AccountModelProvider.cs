namespace RMS.GrpcService.Models;

// The counts over every residence.
public class AccountModelProvider : AccountModel
{
    // No part of the program stores maintenance invoices, so there are none to count.
    public int TotalMaintainanceInvoice { get; set; }

    public async Task<AccountModelProvider> SuperAdminProvider(bool isByPassGoTo = false)
    {
        await CountAsync(null);
        return this;
    }
}
