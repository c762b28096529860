/*
 * Checks a User: username must be non-empty, and age, height, weight and arterial length must each
 * be non-empty and lie in an inclusive range.
 */
using FluentValidation;

namespace Nautilus
{
    public class UserValidator : AbstractValidator<User>
    {
        public UserValidator()
        {
            RuleFor(user => user.username).NotNull().NotEmpty().WithMessage(AppResources.Error_invalidUsername);
            // WithMessage covers only InclusiveBetween, so NotNull and NotEmpty use
            // FluentValidation's default messages; an age of 0 fails both NotEmpty and the range,
            // while 128 fails only the range.
            RuleFor(user => user.age).NotNull().NotEmpty().InclusiveBetween(1, 127).WithMessage(AppResources.Error_invalidAge);
            RuleFor(user => user.height).NotNull().NotEmpty().InclusiveBetween(50, 255).WithMessage(AppResources.Error_invalidHeight);
            RuleFor(user => user.weight).NotNull().NotEmpty().InclusiveBetween(10, 255).WithMessage(AppResources.Error_invalidWeight);
            RuleFor(user => user.arterialLength).NotNull().NotEmpty().InclusiveBetween(40, 200).WithMessage(AppResources.Error_invalidArtLen);
        }
    }
}
