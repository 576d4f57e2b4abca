namespace CyteRo.source.mealplan.interfaces {
    /// <summary>
    /// Interface for meal plan components that expose their text
    /// </summary>
    public interface MealPlanComponent {
        /// <summary>
        /// The text of the component
        /// </summary>
        string ComponentText { get; }
    }
}
