/*
 * Produces every integer from min to max inclusive once, in an order shuffled at construction.
 * Next walks that order and, once it is used up, keeps returning max. Reset rewinds without
 * reshuffling, so the same sequence repeats.
 */
using System;
using System.Collections.Generic;
namespace Sellano.vMonitor
{
    class UniqueRandomGenerator
    {      
        public Random rand = new Random();
        List<int> randomList = new List<int>();
        private int _min;
        private int _max;
        private int index;
        
        public UniqueRandomGenerator(int min, int max)
        {
            _min = min;
            _max = max;
            index = 0;

            // generate the list we will shuffle to appear random
            randomList = new List<int>();
            // The range holds max - min + 1 values, so 3 to 5 gives 3, 4 and 5; if max is below
            // min, the list stays empty.
            for (int i = 0; i < _max - _min + 1; i++)
            {
                randomList.Add(_min + i);
            }            

            Shuffle(randomList);
        }

        // Fisher-Yates Algorithm 
        private void Shuffle<T>(IList<T> array) 
        {            
            int n = array.Count;            
            while (n > 1)            
            {
                // k is picked before n drops, so it ranges over 0 to n-1 and may equal the slot
                // being filled.
                int k = rand.Next(n);                                    
                n--;              
                T temp = array[n];                
                array[n] = array[k];                
                array[k] = temp;  
            }
        }

        // increment though the root list and return the next value
        public int Next()
        {
            return index >= randomList.Count ? _max : randomList[index++];
        }  
        
        // return the index back to 0
        public void Reset() { index = 0; }
    }
}
