using System;
using System.ComponentModel.DataAnnotations;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Предупреждение, если UpgradeCode принадлежит продукту из списка Welletec_Codes_SecretNet.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IsSecretNetAttribute : ValidationAttribute
    {
        /// <summary>
        /// Список читается из ресурсов один раз.
        /// </summary>
        public static readonly Lazy<SecretNetProducts> Products = new Lazy<SecretNetProducts>(() => new SecretNetProducts());

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (value is Guid code && Products.Value.IsSecretNet(code))
                return new ValidationResult($"Установлен продукт Secret Net ({code}), возможен конфликт с продуктами", new[] { validationContext.MemberName });
            return ValidationResult.Success;
        }
    }
}
