/*
 * Checks a BloodPressure reading: systolic and diastolic must each fall in a fixed inclusive
 * range, and diastolic must stay strictly below systolic.
 */
using FluentValidation;

namespace Nautilus
{
    public class BPValidator: AbstractValidator<BloodPressure>
    {
        public BPValidator()
        {
            RuleFor(bp => bp.systolic).InclusiveBetween(70, 250).
                                             WithMessage(AppResources.Error_SBPrange + 70 + " - " + 250 );
            // WithMessage binds only to the rule just before it, so range and ordering failures
            // get separate messages; a reading of 80/80 fails LessThan.
            RuleFor(bp => bp.diastolic).InclusiveBetween(30, 150).
                                             WithMessage(AppResources.Error_DBPrange + 30 + " - "  + 150).
                                            LessThan(bp => bp.systolic).
                                             WithMessage(AppResources.Error_DBP_SBP);

        }
    }
}
