namespace FenroLix
{
}
