using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public partial class GSTEngine : IGSTEngine
{
}
