/*
 * Builds a FluentValidation rule set for calibration data, picked once by the constructor's
 * argument. Systolic checks the reference systolic value, gain from 0 to 2.5, and the size and
 * shared sign of dx and dy. Diastolic checks the reference diastolic value, gain from -2.5 to 2.5,
 * and the sizes only.
 */
using System;
using FluentValidation;
namespace Nautilus
{
    public class CalibValidator : AbstractValidator<CalibrationStruct>
    {
        public CalibValidator(EnumBloodPressure bloodpressure)
        {
            // An enum value matching neither case adds no rules, so any input passes.
            switch(bloodpressure)
            {
                case EnumBloodPressure.systolic:
                    RuleFor(calib => calib.bpRef.systolic).InclusiveBetween(70, 250).WithMessage(AppResources.Error_SBPrange + 70 + " - " + 250);
                    RuleFor(calib => calib.gain).InclusiveBetween(0f, 2.5f);
                    // dx = -12, dy = -15 passes; dx = 12, dy = -15 fails, reported under dx.
                    RuleFor(calib => Math.Sign(calib.dx)).Equal(calib => Math.Sign(calib.dy)).WithName("dx");
                    RuleFor(calib => Math.Abs(calib.dx)).GreaterThanOrEqualTo(10f).WithName("dx");
                    RuleFor(calib => Math.Abs(calib.dy)).GreaterThanOrEqualTo(10f).WithName("dy");
                    break;
                case EnumBloodPressure.diastolic:
                    RuleFor(calib => calib.bpRef.diastolic).InclusiveBetween(30, 150).WithMessage(AppResources.Error_DBPrange + 30 + " - " + 150);
                    RuleFor(calib => calib.gain).InclusiveBetween(-2.5f, 2.5f);
                    RuleFor(calib => Math.Abs(calib.dx)).GreaterThanOrEqualTo(10f).WithName("dx");
                    RuleFor(calib => Math.Abs(calib.dy)).GreaterThanOrEqualTo(10f).WithName("dy");
                    break;
            }
        }
    }
}
