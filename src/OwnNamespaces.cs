// Namespaces the feature's files import. They hold no types yet; declaring them lets the imports
// resolve.
namespace StrongholdEuropeDE.Core
{
}

namespace StrongholdEuropeDE.EventAPI.Diplomacy
{
}

namespace StrongholdEuropeDE.Runtime.Save
{
}
