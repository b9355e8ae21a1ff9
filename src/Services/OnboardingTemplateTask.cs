/*
 * Immutable description of one onboarding template task, with defaults for due-date kind,
 * lifecycle stage, requirement flags and evidence.
 */
namespace IxvoLor.App.Services;

public sealed record OnboardingTemplateTask(
    string Category,
    string Title,
    string Owner,
    int DueOffsetDays,
    bool Required,
    string RuleKey,
    string Notes = "",
    string DueKind = "CalendarDays",
    string LifecycleStage = "PreStart",
    bool RequiredForStart = false,
    bool RequiredForOnboardingCompletion = true,
    string EvidenceRequirement = "None");
