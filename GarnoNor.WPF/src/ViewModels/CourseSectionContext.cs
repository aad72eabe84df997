namespace GarnoNor.WPF.ViewModels;

using GarnoNor.Core.Models;

/// <summary>
/// The course and section a lesson was opened from, so the player can lead back to them.
/// </summary>
public sealed record CourseSectionContext(CourseDetail Course, CourseSection Section);
