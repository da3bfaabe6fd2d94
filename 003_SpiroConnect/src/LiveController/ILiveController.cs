/*
 * Operations for a staged live test: start a stage, accept or reject, and react to a blow.
 */
namespace SpiroConnect.LiveController
{
    public interface ILiveController
    {
        void Start(int stage);
        void AcceptAndNext();
        void AcceptAndDone();
        void Reject();
        void BlowRecieved();

    }
}
