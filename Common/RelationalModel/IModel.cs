/*
 * Contracts for relational models, each known by a Guid and a name, and for an owner that returns
 * the current model or one picked by Guid or by a string ID, optionally in a culture, and can
 * change the current model.
 */
namespace Torretra.MWS.Common.RelationalModel.Interfaces
{
    using System;
    using System.Collections;

    public interface IModel
    {
        Guid ID { get; }
        string Name { get; }
    }

    public interface IModelManagerOwner
    {
        IModel GetCurrentModel();
        IModel GetCurrentModel(string cultureName);
        IModel GetModel(Guid ModelID);
        IModel GetModel(Guid ModelID, string cultureName);
        ICollection GetModelInfo { get; }
        IModel ChangeModel(Guid ModelID);
        IModel GetModelByStr(string ModelID);
        IModel GetModelByStr(string ModelID, string cultureName);
        void UpdateCurrentModel();
    }
}
