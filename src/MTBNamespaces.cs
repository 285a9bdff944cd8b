// Namespaces that the drivers import but that hold no type of their own.

namespace MTBKernel
{
}

namespace MTBTool
{
}

namespace ZENLELIO.MTB.MicGeneral
{
}
