namespace SOLBENIX
{
}
