/*
 * Holds an ordered list of fitting models and finds one by id with a linear search. It returns the
 * first match when ids repeat and null when none matches. The list is kept by reference, not
 * copied.
 */
namespace LorbeLix.Measurements.Base.Fitting;

/// <summary>
/// A set of fitting models, looked up by id.
/// </summary>
public sealed class FittingModels
{
    private IReadOnlyList<IFittingModel> _models;

    /// <summary>
    /// Initializes a new instance of the <see cref="FittingModels"/> class.
    /// </summary>
    /// <param name="models">The models, in the order they are offered.</param>
    public FittingModels(IReadOnlyList<IFittingModel> models)
    {
        _models = models;
    }

    /// <summary>
    /// Gets all models in the order they are offered.
    /// </summary>
    public IReadOnlyList<IFittingModel> All => _models;

    /// <summary>
    /// Finds a model by its id.
    /// </summary>
    /// <param name="id">The model id.</param>
    /// <returns>The model, or <see langword="null"/> if no model has that id.</returns>
    public IFittingModel? Find(string id)
    {
        // The ids are compared with ordinal, case-sensitive string equality.
        return _models.FirstOrDefault(model => model.Id == id);
    }
}
