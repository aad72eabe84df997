/*
 * Identifies each page the navigation service can open; the shell's menu items carry these values
 * in their Tag.
 */
namespace GarnoNor.WPF.Services;

public enum PageKey
{
    Home,
    Courses,
    MyCourses,
    Growth,
    Certificates,
    RankInfo,
    CourseDetail,
    CourseSection,
    VideoPlayer,
    Reviews,
    Articles,
    ArticleDetail,
    Bookmarks,
    Downloads,
    Messages,
    Wallet,
    Checkout,
    Orders,
    OrderDetail,
    Installments,
    Devices,
    Profile,
    Settings,
    ContactSupport
}
