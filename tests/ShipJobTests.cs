namespace Prinodex.Tests
{
}
