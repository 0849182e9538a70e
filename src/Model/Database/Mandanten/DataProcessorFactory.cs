/*
 * Builds a DataProcessor for one mandant from the given encryption password and a new repository
 * from the injected factory's CreateRepository, so each processor gets its own repository.
 */
namespace PocketTime.Model.Database.Mandanten;

public class DataProcessorFactory: IDataProcessorFactory
{
    private readonly IRepositoryFactory _repositoryFactory;

    public DataProcessorFactory(IRepositoryFactory repositoryFactory)
    {
        _repositoryFactory = repositoryFactory;
    }

    public IDataProcessor CreateDataProcessor(int mandantId, string encryptionPassword)
    {
        return new DataProcessor(encryptionPassword, _repositoryFactory.CreateRepository(mandantId));
    }
    
}
