/*
 * Two page view models for purchases: a paged order list and a detail view for one order. The list
 * loads a page by sending CurrentPage in the orders query, and its commands change that page and
 * reload. Opening an order hands its Id to navigation, and the detail view's LoadAsync turns that
 * parameter into a long and fetches the single order. The detail's Title and Description are
 * computed from the loaded order.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.WPF.Services;

namespace GarnoNor.WPF.ViewModels
{
    public partial class OrderDetailViewModel : PageViewModel
    {
        private readonly IApiService api;

        public OrderDetailViewModel(IApiService api)
        {
            this.api = api;
        }

        /// <summary>
        /// Title and Description are computed from Order, so they only refresh when LoadAsync
        /// raises change notifications for them after the order arrives.
        /// </summary>
        public override string Title => Order is null ? "رسید سفارش" : "سفارش " + Order.Id;
        public override string Description => Order?.Course?.Title ?? "جزئیات مالی و پرداخت‌ها";

        [ObservableProperty] private OrderItem order;

        public override Task LoadAsync(object parameter = null)
        {
            return RunAsync(async () =>
            {
                // A boxed long is used as is; any other value goes through Convert.ToInt64, so an
                // int 5 or the string "5" both become 5.
                long id = parameter is long value ? value : Convert.ToInt64(parameter);
                Order = await api.GetAsync<OrderItem>("orders/" + id);
                // The generated Order property only notifies about Order itself, so the two
                // computed properties need these explicit notifications.
                OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(Description));
            });
        }
    }
    public partial class OrdersViewModel : PageViewModel
    {
        private readonly IApiService api;
        private readonly NavigationService navigation;
        public override string Title => "خریدها";
        public override string Description => "سفارش‌ها و رسیدهای پرداخت";
        public ObservableCollection<OrderItem> Orders { get; }
        [ObservableProperty] private int currentPage = 1;
        [ObservableProperty] private int lastPage = 1;

        public OrdersViewModel(IApiService api, NavigationService navigation)
        { this.api = api; this.navigation = navigation; Orders = new(); }

        public override Task LoadAsync(object parameter = null) => RunAsync(LoadPageAsync);
        private async Task LoadPageAsync()
        {
            var result = await api.GetAsync<OrderPage>("orders?page=" + CurrentPage);
            // The collection is cleared and refilled in place, so bindings keep the same instance.
            Orders.Clear(); foreach (var item in result.Data) Orders.Add(item);
            // Clamping to 1 means a LastPage of 0 still leaves one page, so the Next command stays
            // blocked.
            LastPage = Math.Max(1, result.LastPage);
        }

        [RelayCommand]
        private Task OpenAsync(OrderItem order) => navigation.NavigateAsync(PageKey.OrderDetail, order.Id, true);
        [RelayCommand]
        private async Task NextPageAsync() { if (CurrentPage < LastPage) { CurrentPage++; await RunAsync(LoadPageAsync); } }
        [RelayCommand]
        private async Task PreviousPageAsync() { if (CurrentPage > 1) { CurrentPage--; await RunAsync(LoadPageAsync); } }
        [RelayCommand]
        private Task RefreshAsync() => RunAsync(LoadPageAsync);
    }
}
