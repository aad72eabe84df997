/*
 * Wraps one sales funnel offer for binding, exposing its fields read-only and tracking whether it
 * is selected. Any change to the selection raises SelectionChanged so that an owner can react.
 */
namespace GarnoNor.WPF.ViewModels;

using System;
using GarnoNor.Core.Models;

using CommunityToolkit.Mvvm.ComponentModel;

public partial class SalesFunnelOfferOption : ObservableObject
{
    public event EventHandler? SelectionChanged;

    [ObservableProperty]
    private bool isSelected;

    public SalesFunnelOfferOption(SalesFunnelOffer offer)
    {
        Offer = offer;
    }

    public SalesFunnelOffer Offer { get; }

    /// <summary>
    /// These read straight from the wrapped offer and its course, and raise no change notifications
    /// of their own.
    /// </summary>
    public long Id => Offer.Id;
    public string Headline => Offer.Headline;
    public string Description => Offer.Description;
    public string CtaLabel => Offer.CtaLabel;
    public int DiscountPercent => Offer.DiscountPercent;
    public long RegularAmount => Offer.RegularAmount;
    public long PayableAmount => Offer.PayableAmount;
    public string CourseTitle => Offer.Course.Title;
    public string CoverUrl => Offer.Course.CoverUrl;

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so setting the same
    /// value again raises no event.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
