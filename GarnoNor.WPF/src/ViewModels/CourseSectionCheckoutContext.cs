/*
 * Pairs a course's details with one chosen section, so both travel together as one immutable
 * value.
 */
namespace GarnoNor.WPF.ViewModels;

using GarnoNor.Core.Models;

public sealed record CourseSectionCheckoutContext(CourseDetail Course, CourseSection Section);
