/*
 * Loads the user's installment plans and the non-installment payment gateways from the API, and
 * starts payment of a single installment. LoadAsync and RefreshAsync both go through RunAsync to
 * LoadPlansAsync, which fetches plans, refreshes PaymentMethods, replaces Plans and picks a
 * default method. PayAsync finds the installment's plan, posts a pay request for that plan's
 * order, opens any returned payment URL, then reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.WPF.Services;

namespace GarnoNor.WPF.ViewModels;

/// <summary>Installments</summary>
public partial class InstallmentsViewModel : PageViewModel
{
    private readonly IApiService api; private readonly PaymentWindowService paymentWindow;
    [ObservableProperty] private PaymentMethod? selectedPaymentMethod;
    [ObservableProperty] private string? statusMessage;

    /// <summary>Initializes a new instance.</summary>
    public InstallmentsViewModel(IApiService api, PaymentWindowService paymentWindow){this.api=api;this.paymentWindow=paymentWindow;Plans=new ObservableCollection<InstallmentPlanItem>();PaymentMethods=new ObservableCollection<PaymentMethod>();statusMessage=string.Empty;}
    /// <summary>Gets the title.</summary>
    public override string Title=>"اقساط من";
    /// <summary>Gets the description.</summary>
    public override string? Description=>"سررسیدها و وضعیت دسترسی دوره\u200Cها";
    /// <summary>Gets the plans.</summary>
    public ObservableCollection<InstallmentPlanItem> Plans{get;}
    /// <summary>Gets the payment methods.</summary>
    public ObservableCollection<PaymentMethod> PaymentMethods{get;}
    /// <summary>Loads the plans asynchronously.</summary>
    public override Task LoadAsync(object? parameter=null)=>RunAsync(LoadPlansAsync);
    private async Task LoadPlansAsync(){
        // Plans are fetched before the gateway list, so Plans is not touched if either request
        // throws.
        InstallmentPlanPage page=await api.GetAsync<InstallmentPlanPage>("installments");
        await LoadPaymentMethodsAsync();
        Plans.Clear();
        foreach(InstallmentPlanItem item in page.Data)Plans.Add(item);
        // Keeps the user's current choice across reloads and falls back to the first method only
        // when none is selected.
        SelectedPaymentMethod ??= PaymentMethods.FirstOrDefault();
    }
    /// <summary>
    /// Gateways flagged IsInstallment are dropped. If none remain, one built-in bank gateway entry
    /// is added so the list is never empty.
    /// </summary>
    private async Task LoadPaymentMethodsAsync(){List<PaymentMethod> methods=(await api.GetAsync<PublicSettings>("settings")).PaymentGateways.Where(method=>!method.IsInstallment).ToList();if(methods.Count==0)methods.Add(new PaymentMethod{Key="zibal",Title="درگاه بانکی",Description="پرداخت امن آنلاین",PaymentMethodKey="zibal"});PaymentMethods.Clear();foreach(PaymentMethod method in methods)PaymentMethods.Add(method);}
    [RelayCommand] private Task PayAsync(InstallmentItem installment)=>RunAsync(async()=>{
        // The plan is found by matching the installment Id across all plans, and the first match
        // wins. Its OrderId builds the pay URL.
        InstallmentPlanItem? item=Plans.FirstOrDefault(plan=>plan.Installments.Any(part=>part.Id==installment.Id));
        // Returns quietly, with no status message, when no method is selected, no plan matches or
        // the installment is not payable.
        if(SelectedPaymentMethod is null||item is null||!installment.IsPayable)return;
        PaymentResponse response=await api.PostAsync<PaymentResponse>($"orders/{item.OrderId}/pay",new{paymentMethod=SelectedPaymentMethod.EffectivePaymentMethod,installmentId=installment.Id});
        // An exception hands the failure to RunAsync and uses a fallback message when the server
        // sends none.
        if(!response.Ok)throw new InvalidOperationException(response.Message??"پرداخت قسط آغاز نشد.");
        if(!string.IsNullOrWhiteSpace(response.PaymentUrl))await paymentWindow.OpenAsync(response.PaymentUrl);
        // The reload runs after OpenAsync completes.
        StatusMessage="وضعیت قسط پس از تأیید درگاه به\u200Cروزرسانی می\u200Cشود.";await LoadPlansAsync();
    });
    [RelayCommand] private Task RefreshAsync()=>RunAsync(LoadPlansAsync);
}
