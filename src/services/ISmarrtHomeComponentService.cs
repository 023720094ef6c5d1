/*
 * Contract that Main uses to run the chosen component's blocking loop.
 */
namespace SelvaVex.services
{
    interface ISmarrtHomeComponentService
    {
        void Start();
    }
}
